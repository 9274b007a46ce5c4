/*
 * Checks AppController against its stage robot, its logical-to-image transforms, shot-buffer
 * decoding into GrabImage and tool-state normalisation. Several tests using the shared
 * Program.Controller restore state in finally blocks, and checks on notifications wait for the
 * posted handlers rather than asserting right after a set.
 */
using OpenCvSharp;
using Xunit;

namespace mireRa.Tests;

public class ControllerTests
{
    [Fact]
    public void RobotStartUp_ForwardsStatusAndBusy_ThenReady()
    {
        // What the controller holds right after it has handled each of the robot's notifications.
        var forwarded = new List<(string Name, string Status, bool Busy)>();
        // Cleared first so the log assertion at the end sees only this run's lines.
        Logs.Clear();

        Ui.Run(() =>
        {
            // Records the controller's status and busy flag as each robot notification is handled.
            var ctrl = Ui.StartController(new CmdOptions { OfflineMode = false }, running =>
                running.Robo.PropertyChanged += (s, e) => forwarded.Add((e.PropertyName, running.StatusMessage, running.IsRoboBusy)));
            ctrl.Shutdown();
            // Once the robot's last notification is handled, the controller still says Ready.
            Ui.WaitFor(() => forwarded.Count(f => f.Name == "IsBusy") == 2, "the robot's notifications");
            // RobotBase.Initialize sets IsBusy twice, true then false, so two IsBusy entries mean
            // its whole run has been handled.
            Assert.Equal(AppController.enumControllerState.READY, ctrl.ControllerState);
            Assert.Equal("Ready.", ctrl.StatusMessage);
        });

        Assert.Equal((true, false), (forwarded.First(f => f.Name == "IsBusy").Busy, forwarded.Last(f => f.Name == "IsBusy").Busy));
        var statuses = forwarded.Where(f => f.Name == "StatusMessage").ToList();
        Assert.NotEmpty(statuses);
        // Each status the controller held is one of Initialize's two stage messages.
        Assert.All(statuses, f => Assert.StartsWith("ステージ", f.Status));
        // RobotBase's status setter logs at Info under its type's logger; OfflineMode false leaves
        // out the offline suffix.
        Assert.Contains("INFO mireRa.RobotBase - ステージ初期化中", Logs.Text);
    }

    [Fact]
    public void Coordinates_FollowRobotPoseUMDotAndImageHeight()
    {
        Ui.Run(() =>
        {
            var ctrl = Ui.StartController();
            ctrl.Shutdown();
            var cfg = ctrl.SysConfig;
            var (umdot, height) = (cfg.UMDot, ctrl.ImageHeight);
            try
            {
                cfg.UMDot = 10;
                ctrl.ImageHeight = 1024;
                // The robot stands at the origin: (500, 0) um is 50 px right, at the image's bottom.
                Assert.Equal(new Point2d(50, 1024), ctrl.LogicalToImageTMat * new Point2d(500, 0));
                Assert.True((ctrl.ImageToLogicalTMat * ctrl.LogicalToImageTMat).Equal(MatD23.Eye(), 1e-9));

                cfg.UMDot = 20;
                ctrl.ImageHeight = 512;
                // With UMDot 20, 500 / 20 = 25 px and 200 / 20 = 10 px, and y counts down from the
                // image height: 512 - 10 = 502.
                Assert.Equal(new Point2d(25, 512 - 10), ctrl.LogicalToImageTMat * new Point2d(500, 200));
                Assert.Equal(new Point2d(500, 200), ctrl.ImageToLogicalTMat * new Point2d(25, 502));

                // Width in um is the image width, 1024 here, times UMDot: 20480.
                Assert.Equal(1024 * 20.0, ctrl.ImageWidthUm);
                Assert.Equal(512 * 20.0, ctrl.ImageHeightUm);
                cfg.MoveStep = 0.5;
                // A move step is the image span in um times MoveStep: 1024 * 20 * 0.5 = 10240.
                Assert.Equal(1024 * 20.0 * 0.5, ctrl.RoboHorizMoveStep);
                Assert.Equal(512 * 20.0 * 0.5, ctrl.RoboVertMoveStep);
            }
            finally
            {
                (cfg.UMDot, ctrl.ImageHeight, cfg.MoveStep) = (umdot, height, 0.8);
            }
        });
    }

    [Fact]
    public void ShotImages_ColourAndHeightMapAreDecodedIntoGrabImage()
    {
        var ctrl = Program.Controller;
        int changed = 0;
        EventHandler handler = (s, e) => changed++;
        ctrl.ImageChanged += handler;
        try
        {
            using var colour = new Mat(4, 6, MatType.CV_8UC3, new Scalar(10, 20, 30));
            Assert.True(ctrl.GetImage(1, colour.ImEncode(".png")));
            // A three-channel PNG is stored as four channels with alpha 255; colour alone raises
            // no ImageChanged.
            Assert.Equal(MatType.CV_8UC4, ctrl.GrabImage.cimg.Type());
            Assert.Equal(new Vec4b(10, 20, 30, 255), ctrl.GrabImage.cimg.At<Vec4b>(3, 5));
            Assert.Equal(0, changed);

            using var depth = new Mat(4, 6, MatType.CV_16UC1, new Scalar(40000));
            Assert.True(ctrl.GetImage(2, depth.ImEncode(".png")));
            Assert.Equal(MatType.CV_16UC1, ctrl.GrabImage.hmap.Type());
            // The 16-bit height map keeps its values, and this type raises ImageChanged once.
            Assert.Equal(40000, ctrl.GrabImage.hmap.At<ushort>(3, 5));
            Assert.Equal(1, changed);

            // Another type changes nothing.
            Assert.True(ctrl.GetImage(3, new byte[] { 1, 2, 3 }));
            Assert.Equal(1, changed);

            ctrl.ClearGrabImage();
            // Clearing leaves opaque black and zero heights, and raises ImageChanged again.
            Assert.Equal(new Vec4b(0, 0, 0, 255), ctrl.GrabImage.cimg.At<Vec4b>(3, 5));
            Assert.Equal(0, ctrl.GrabImage.hmap.At<ushort>(3, 5));
            Assert.Equal(2, changed);
        }
        finally
        {
            ctrl.ImageChanged -= handler;
            ctrl.GrabImage = new HMapImage(ctrl.ImageWidth, ctrl.ImageHeight);
        }
    }

    [Fact]
    public void ShotImages_UndecodableBufferReturnsFalseAndIsLogged()
    {
        var ctrl = Program.Controller;
        Logs.Clear();

        Assert.False(ctrl.GetImage(1, new byte[] { 1, 2, 3, 4 }));

        // The error line ends with the image type that failed to decode.
        Assert.Contains("ERROR mireRa.AppController - Failed to Load Shot Image. 1", Logs.Text);
    }

    [Fact]
    public void ToolState_AngleIsNormalised_SelectionRectReadsBackNormalised()
    {
        var ctrl = Program.Controller;
        var changed = new List<string>();
        System.ComponentModel.PropertyChangedEventHandler handler = (s, e) => changed.Add(e.PropertyName);
        Ui.Run(() =>
        {
            // RaisePropertyChanged posts nothing while sc is null, so the current context is
            // assigned before listening.
            ctrl.sc = SynchronizationContext.Current;
            ctrl.PropertyChanged += handler;
            try
            {
                ctrl.CurrentTool = AppController.enumMouseTool.MToolNewRect;
                Assert.Equal(AppController.enumMouseTool.MToolNewRect, ctrl.CurrentTool);

                // Angles fold into [0, 2π): -π/2 becomes 3π/2, 7 becomes 7 - 2π and 2π becomes 0.
                ctrl.CurrentStampToolAngle = -Math.PI / 2;
                Assert.Equal(3 * Math.PI / 2, ctrl.CurrentStampToolAngle, 12);
                ctrl.CurrentStampToolAngle = 7;
                Assert.Equal(7 - 2 * Math.PI, ctrl.CurrentStampToolAngle, 12);
                ctrl.CurrentStampToolAngle = 2 * Math.PI;
                Assert.Equal(0, ctrl.CurrentStampToolAngle, 12);
                // Three angle sets give three notifications, counted once the posted handlers have
                // run.
                Ui.WaitFor(() => changed.Count(n => n == nameof(AppController.CurrentStampToolAngle)) == 3, "PropertyChanged");
                Assert.Contains(nameof(AppController.CurrentTool), changed);
            }
            finally
            {
                ctrl.PropertyChanged -= handler;
                ctrl.CurrentTool = AppController.enumMouseTool.MToolSelector;
            }
        });

        // A rect with negative size reads back with its origin moved by the size: 100 - 30 = 70,
        // 50 - 20 = 30, size 30 by 20.
        ctrl.SelectionRect = new Rect2d(100, 50, -30, -20);
        Assert.Equal(new Rect2d(70, 30, 30, 20), ctrl.SelectionRect);
    }
}
