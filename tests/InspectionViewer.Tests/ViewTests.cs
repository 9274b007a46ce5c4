/*
 * Drives a shown MainForm on the shared UI thread and its started controller with synthetic mouse
 * events that reach the handlers by reflection. The tests check overlay state, the controller's
 * log lines, the native library's log and the shader parameters read back from the 3D view.
 * Overlay pseudo-controls get mouse events before the controller, and the heat-map and colour-mix
 * sliders feed the shader parameters. Because the controller is shared, tests put back any state
 * they change.
 */
using OpenCvSharp;
using Xunit;

namespace mireRa.Tests;

/// <summary>
/// The 3D view, its overlays and the heat-map slider, as MainForm joins them to the controller
/// and the renderer stand-in.
/// </summary>
public class ViewTests
{
    /// <summary>
    /// Keeps only the three of the five shader outputs that the slider tests check.
    /// </summary>
    private static void GetShaderParam(Main3DViewControl view, out float hmapOffset, out float hmapScale, out float hmapRatio)
    {
        view.GetShaderParam(out _, out hmapOffset, out hmapScale, out hmapRatio, out _);
    }

    [Fact]
    public void Mouse_OverlaysTakeTheirEventsFirst_TheRestReachTheController()
    {
        Ui.WithMainForm((form, view) =>
        {
            var ctrl = Program.Controller;
            var button = view.PseudoControls.OfType<Main3DViewButton>().Single();
            Logs.Clear();

            // A press away from every overlay reaches the controller, which logs the display point
            // and the image point.
            Ui.Mouse(view, "OnMouseDown", 100, 120);
            Ui.Mouse(view, "OnMouseUp", 100, 120);
            // The image (1024 x 1024) is stretched over the view.
            float x = 100f * ctrl.GrabImage.Width / view.ClientSize.Width;
            float y = 120f * ctrl.GrabImage.Height / view.ClientSize.Height;
            Assert.Contains($"DEBUG mireRa.AppController - MouseDown DP=(100,120) IP=({x}, {y})", Logs.Text);
            Assert.Contains($"DEBUG mireRa.AppController - MouseUp IP=({x}, {y})", Logs.Text);

            // A press on the overlay button is its own.
            Logs.Clear();
            // Five pixels inside the button's top-left corner.
            Ui.Mouse(view, "OnMouseDown", button.Bounds.X + 5, button.Bounds.Y + 5);
            Assert.True(button.IsChecked);
            Assert.DoesNotContain("MouseDown", Logs.Text);

            // Nothing is handled until the controller is READY.
            ctrl.ControllerState = AppController.enumControllerState.INITIALIZING;
            Ui.Mouse(view, "OnMouseDown", 100, 120);
            // READY is restored before the check so that the rest of the test and the teardown see
            // a ready controller.
            ctrl.ControllerState = AppController.enumControllerState.READY;
            Assert.DoesNotContain("MouseDown", Logs.Text);
        });
    }

    [Fact]
    public void Button_LeftPressInsideRaisesCommand_ToggleReachesWireframeMode()
    {
        Ui.WithMainForm((form, view) =>
        {
            var button = view.PseudoControls.OfType<Main3DViewButton>().Single();
            // Kept to the right edge of the view.
            Assert.Equal(view.ClientSize.Width - button.Width - 10, button.Bounds.X);
            int x = button.Bounds.X + 5, y = button.Bounds.Y + 5;

            Ui.Mouse(view, "OnMouseMove", x, y);
            Assert.True(button.IsHover);
            // A right press does not push the button.
            Ui.Mouse(view, "OnMouseDown", x, y, MouseButtons.Right);
            Assert.False(button.IsPushed);

            // The left press both pushes and toggles on the press itself, not on release.
            Ui.Mouse(view, "OnMouseDown", x, y);
            Assert.True(button.IsPushed);
            Assert.True(button.IsChecked);
            NativeLog.Clear();
            // The native log is cleared first so that only this repaint's report of the wireframe
            // mode counts.
            view.Refresh();
            Assert.Contains(NativeLog.Messages, m => m.EndsWith("wireframe on"));

            Ui.Mouse(view, "OnMouseUp", x, y);
            Assert.False(button.IsPushed);
            // A second left press toggles the mode off.
            Ui.Mouse(view, "OnMouseDown", x, y);
            Assert.False(button.IsChecked);
            NativeLog.Clear();
            view.Refresh();
            Assert.Contains(NativeLog.Messages, m => m.EndsWith("wireframe off"));

            // A press outside leaves it.
            Ui.Mouse(view, "OnMouseDown", x - 20, y);
            Assert.False(button.IsChecked);
            Assert.False(button.IsPushed);
        });
    }

    [Fact]
    public void ColorMixSlider_DraggingTheKnobSetsValueAndShaderRatio()
    {
        Ui.WithMainForm((form, view) =>
        {
            var slider = view.PseudoControls.OfType<Main3DViewColorMixSlider>().Single();
            int changed = 0;
            // Counts ValueChanged events so the test can prove that moves without a grabbed knob
            // raise none.
            slider.ValueChanged += (s, e) => changed++;
            // The bar runs 190 px up from 5 px above the slider's bottom; the knob starts at 0.
            int x = slider.Bounds.X + 10, bottom = slider.Bounds.Y + slider.Height - 5;

            // A press 2 px above the bar's start hits the knob at value 0.
            Ui.Mouse(view, "OnMouseDown", x, bottom - 2);
            // 95 px up a 190 px bar gives 95 / 190 = 0.5.
            Ui.Mouse(view, "OnMouseMove", x, bottom - 95);
            Assert.Equal(0.5, slider.Value);
            GetShaderParam(view, out _, out _, out float ratio);
            Assert.Equal(0.5f, ratio);

            // 500 px is beyond the bar, so the value clamps to 1.0.
            Ui.Mouse(view, "OnMouseMove", x, bottom - 500);
            Assert.Equal(1.0, slider.Value);
            GetShaderParam(view, out _, out _, out ratio);
            Assert.Equal(1.0f, ratio);
            // Only two changes were raised, to 0.5 and to 1.0.
            Assert.Equal(2, changed);

            // Released: moving no longer drags, and a press away from the knob does not grab it.
            Ui.Mouse(view, "OnMouseUp", x, bottom - 500);
            // At 1.0 the knob sits 190 px up, so a press 20 px up misses it.
            Ui.Mouse(view, "OnMouseDown", x, bottom - 20);
            Ui.Mouse(view, "OnMouseMove", x, bottom - 40);
            Assert.Equal(1.0, slider.Value);
            Assert.Equal(2, changed);
        });
    }

    [Fact]
    public void HeatmapSlider_DraggingHandlesKeepsThemApart_AndSetsShaderOffsetAndScale()
    {
        Ui.WithMainForm((form, view) =>
        {
            var slider = form.Controls.OfType<HeatmapSlider>().Single();
            Assert.Equal(60, slider.Height);
            int width = slider.Width - 10;
            // Maps a value to a pixel inside the 5 px margins; for example, with width 200, X(0.5)
            // = 5 + 100 = 105.
            int X(double value) => 5 + (int)(width * value);

            Ui.Mouse(slider, "OnMouseDown", X(0.2), 10);
            Ui.Mouse(slider, "OnMouseMove", X(0.5), 10);
            Assert.Equal(0.5, slider.LValue, 2);
            // Past the right handle, the left one stops 0.01 below it.
            Ui.Mouse(slider, "OnMouseMove", X(0.95), 10);
            // The left handle stops 0.01 below the right handle.
            Assert.Equal(slider.RValue - 0.01, slider.LValue, 9);
            Ui.Mouse(slider, "OnMouseUp", X(0.95), 10);

            Ui.Mouse(slider, "OnMouseDown", X(0.8), 10);
            // Dragging the right handle past the slider's edge clamps it to 1.0.
            Ui.Mouse(slider, "OnMouseMove", slider.Width + 50, 10);
            Assert.Equal(1.0, slider.RValue);
            Ui.Mouse(slider, "OnMouseUp", slider.Width + 50, 10);

            GetShaderParam(view, out float offset, out float scale, out _);
            // The offset is the midpoint and the scale is the reciprocal of the span; for example,
            // L = 0.5 and R = 1.0 give an offset of 0.75 and a scale of 2.
            Assert.Equal((slider.LValue + slider.RValue) / 2, offset, 5);
            Assert.Equal(1 / (slider.RValue - slider.LValue), scale, 3);

            // A press away from both handles drags nothing.
            double l = slider.LValue;
            Ui.Mouse(slider, "OnMouseDown", X(0.1), 10);
            Ui.Mouse(slider, "OnMouseMove", X(0.05), 10);
            Assert.Equal(l, slider.LValue);
        });
    }

    [Fact]
    public void ShotImages_ViewShowsGrabImageWhenItChanges()
    {
        Ui.WithMainForm((form, view) =>
        {
            var ctrl = Program.Controller;
            try
            {
                using var colour = new Mat(256, 512, MatType.CV_8UC3, Scalar.All(0));
                using var depth = new Mat(256, 512, MatType.CV_16UC1, Scalar.All(0));
                // Both images are passed as PNG bytes, colour first, then depth.
                ctrl.GetImage(1, colour.ImEncode(".png"));
                ctrl.GetImage(2, depth.ImEncode(".png"));
                // Pumps messages so that the posted image update reaches the view.
                Application.DoEvents();

                // The stand-in stretches the shown image over the view.
                var ip = view.DPtoIP(new Point2f(view.ClientSize.Width, view.ClientSize.Height));
                // The client's bottom-right corner maps to the image's width and height, 512 x
                // 256.
                Assert.Equal(new Point2f(512, 256), ip);
            }
            finally
            {
                // A fresh grab image of the controller's own size is put back for later tests that
                // share the controller.
                ctrl.GrabImage = new HMapImage(ctrl.ImageWidth, ctrl.ImageHeight);
            }
        });
    }

    [Fact]
    public void Bitmap_ReadsItsSize_AndIsReleasedExactlyOnce()
    {
        Ui.WithMainForm((form, view) =>
        {
            using var image = new Mat(20, 30, MatType.CV_8UC4);
            // The native log is cleared first so that only this bitmap's release is counted.
            NativeLog.Clear();

            var bitmap = view.CreateD2DBitmap(image);
            Assert.Equal(30, bitmap.Width);
            Assert.Equal(20, bitmap.Height);
            bitmap.Dispose();
            // The second Dispose must not release again: exactly one release message is expected.
            bitmap.Dispose();

            Assert.Single(NativeLog.Messages, m => m == "Bitmap 30x20 released");
        });
    }
}
