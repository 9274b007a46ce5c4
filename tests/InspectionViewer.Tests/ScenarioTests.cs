/*
 * Tests a Scenario model and its MessagePack serialisation. ScenarioTests builds scenarios
 * directly or through commands run in a set order, then checks panel and board selection, stamp
 * resets and the change event that the shared controller posts back through its synchronization
 * context. Each command's UnExecute is checked against the state before its first Execute.
 * SerialisationTests sends scenarios, images, matrices and OpenCV value types through one options
 * instance, and feeds hand-built arrays to check that malformed input is rejected.
 */
using MessagePack;
using MessagePack.Resolvers;
using OpenCvSharp;
using Xunit;

namespace mireRa.Tests;

public class ScenarioTests
{
    /// <summary>
    /// Appends the layout to the current panel's SubBoards and returns the same object, so tests
    /// can check identity later; layouts are non-master unless master is passed.
    /// </summary>
    private static BoardLayout AddLayout(Scenario scenario, Guid boardId, int blockId, bool master = false)
    {
        var layout = new BoardLayout { BoardID = boardId, BlockID = blockId, IsMaster = master };
        scenario.CurrentPanel.SubBoards.Add(layout);
        return layout;
    }

    [Fact]
    public void Scenario_NewOneSelectsRootMaster_PanelsAndSelectionFollowTheIndex()
    {
        var scenario = new Scenario();
        var root = scenario.CurrentBoard;
        Assert.Single(scenario.Panels);
        Assert.True(root.IsMaster && root.Selected);
        Assert.Equal("ROOT-A", scenario.Boards[root.BoardID].Name);

        // The scenario has one panel, so setting index 1 creates a second; its first sub-board,
        // board "ROOT-B", becomes current and selected, and the root loses its selection.
        scenario.CurrentPanelIndex = 1;
        Assert.Equal(2, scenario.Panels.Count);
        Assert.Equal("ROOT-B", scenario.Boards[scenario.CurrentBoard.BoardID].Name);
        Assert.True(scenario.Panels[1].SubBoards[0].Selected);
        Assert.False(root.Selected);

        // Going back to an existing index adds no panel and brings back the same root object.
        scenario.CurrentPanelIndex = 0;
        Assert.Equal(2, scenario.Panels.Count);
        Assert.Same(root, scenario.CurrentBoard);

        // CurrentBoard is set by reference only.
        var second = AddLayout(scenario, root.BoardID, 1);
        // The copy has the root's values but is a different object that is not in the panel, so
        // the current board stays the root.
        scenario.CurrentBoard = new BoardLayout(root);
        Assert.Same(root, scenario.CurrentBoard);
        // This layout is in the panel's SubBoards, so it is accepted; selection moves to it and
        // leaves the root.
        scenario.CurrentBoard = second;
        Assert.Same(second, scenario.CurrentBoard);
        Assert.False(root.Selected);

        // The asserts expect SoundnessCheck to put the root back as current and clear the added
        // layout's selection.
        scenario.SoundnessCheck();
        Assert.Same(root, scenario.CurrentBoard);
        Assert.False(second.Selected);
    }

    [Fact]
    public void Scenario_StampsAreUnselectedAndCountsReset()
    {
        var scenario = new Scenario();
        var stamp = new StampDef { Name = "S", Selected = true, Count = 5 };
        scenario.Stamps.Add(Guid.NewGuid(), stamp);

        // The one stamp starts as Selected true with Count 5 and must end false and 0.
        scenario.UnSelectStamp();
        scenario.ResetStampCount();

        Assert.False(stamp.Selected);
        Assert.Equal(0, stamp.Count);
    }

    [Fact]
    public void Scenario_ChangedEventMarksTheControllerAndPostsScenarioChanged()
    {
        var causes = new List<ScenarioChangedEventArgs.EnumCauseType>();
        EventHandler<ScenarioChangedEventArgs> handler = (s, e) => causes.Add(e.Cause);
        Ui.Run(() =>
        {
            var ctrl = Program.Controller;
            // The controller posts ScenarioChanged through sc, so it must hold the context of the
            // UI thread that WaitFor pumps, or the event would never arrive there.
            ctrl.sc = SynchronizationContext.Current;
            ctrl.Scenario = new Scenario();
            // Clearing the flag first lets the next assert prove that the raise itself set it.
            ctrl.IsScenarioChanged = false;
            ctrl.ScenarioChanged += handler;
            try
            {
                // The flag is set during the call, but the event arrives only after the posted
                // callback runs, which is why it is awaited by pumping messages.
                ctrl.Scenario.RaiseChangedEvent();
                Assert.True(ctrl.IsScenarioChanged);
                Ui.WaitFor(() => causes.Count == 1, "ScenarioChanged");
            }
            finally
            {
                // Program.Controller lives for the whole process, so the handler must be removed
                // or it would keep collecting causes in later tests.
                ctrl.ScenarioChanged -= handler;
            }
        });
        // Single also proves that exactly one event was posted.
        Assert.Equal(ScenarioChangedEventArgs.EnumCauseType.Changed, causes.Single());
    }

    [Fact]
    public void Commands_RenameAddBoardAndAddLayout_AreUndone()
    {
        var scenario = new Scenario();
        var rootId = scenario.CurrentBoard.BoardID;

        // The command carries both names, so UnExecute can put back "ROOT-A".
        var rename = new RenameBoardCommand(rootId, "ROOT-A", "MAIN");
        rename.Execute(scenario);
        Assert.Equal("MAIN", scenario.Boards[rootId].Name);
        rename.UnExecute(scenario);
        Assert.Equal("ROOT-A", scenario.Boards[rootId].Name);

        var boardId = Guid.NewGuid();
        // This is the board's first layout on panel 0, so it becomes the master with block 3.
        var addBoard = new AddNewBoardCommand(0, boardId, "SUB", 3);
        addBoard.Execute(scenario);
        var first = scenario.Panels[0].SubBoards.Single(l => l.BoardID == boardId);
        Assert.True(first.IsMaster);
        Assert.Equal(3, first.BlockID);

        // The panel has a master of this board: the next layout is not one.
        var addLayout = new AddNewLayoutCommand(0, boardId, 4);
        // Adds a block 4 layout of the same board as a non-master copy.
        addLayout.Execute(scenario);
        Assert.False(scenario.Panels[0].SubBoards.Single(l => l.BlockID == 4).IsMaster);
        // Undo removes only the block 4 layout; the master stays the same instance.
        addLayout.UnExecute(scenario);
        Assert.Same(first, scenario.Panels[0].SubBoards.Single(l => l.BoardID == boardId));

        // Undoing the board removes its dictionary entry and every layout of it on panel 0.
        addBoard.UnExecute(scenario);
        Assert.False(scenario.Boards.ContainsKey(boardId));
        Assert.DoesNotContain(scenario.Panels[0].SubBoards, l => l.BoardID == boardId);

        // Without a master of the board on the panel, the new layout is the master.
        var other = new AddNewLayoutCommand(0, boardId, 5);
        // The block 5 layout becomes the board's only layout on the panel and is therefore the
        // master.
        other.Execute(scenario);
        Assert.True(scenario.Panels[0].SubBoards.Single(l => l.BoardID == boardId).IsMaster);
    }

    [Fact]
    public void Commands_MoveAndOutline_AreUndoneToTheFirstPose()
    {
        var scenario = new Scenario();
        var layout = AddLayout(scenario, scenario.CurrentBoard.BoardID, 1);
        var boardId = layout.BoardID;

        // The pose starts at 0, 0, 0 with a target of 10, 20, 0.5. Update replaces the target with
        // 30, 40, 1.0 and Execute applies it, but UnExecute still returns to 0, 0, 0, so the first
        // pose survives updates.
        var move = new MoveBoardLayoutCommand(0, boardId, 1, 0, 0, 0, 10, 20, 0.5);
        move.Execute(scenario);
        move.Update(30, 40, 1.0);
        move.Execute(scenario);
        Assert.Equal((30.0, 40.0, 1.0), (layout.PoseX, layout.PoseY, layout.PoseQ));
        move.UnExecute(scenario);
        Assert.Equal((0.0, 0.0, 0.0), (layout.PoseX, layout.PoseY, layout.PoseQ));

        // The last four values are the new pose (5, 6) and size (100 x 50); undo returns pose and
        // size to zero.
        var outline = new ChangeBoardOutlineCommand(0, boardId, 1, 0, 0, 0, 0, 5, 6, 100, 50);
        outline.Execute(scenario);
        Assert.Equal((5.0, 6.0), (layout.PoseX, layout.PoseY));
        Assert.Equal(new Size2d(100, 50), scenario.Boards[boardId].Size);
        outline.UnExecute(scenario);
        Assert.Equal((0.0, 0.0), (layout.PoseX, layout.PoseY));
        Assert.Equal(new Size2d(0, 0), scenario.Boards[boardId].Size);
    }

    [Fact]
    public void Commands_RemoveLayout_MasterTakesItsBoard_FirstLayoutStays()
    {
        var scenario = new Scenario();
        var root = scenario.CurrentBoard;
        var boardId = Guid.NewGuid();
        new AddNewBoardCommand(0, boardId, "SUB", 1).Execute(scenario);
        // Board SUB now has a master at block 1 and a copy at block 2.
        new AddNewLayoutCommand(0, boardId, 2).Execute(scenario);

        // Removing the copy keeps the board and its master.
        var removeCopy = new RemoveBoardLayoutCommand(0, boardId, 2);
        removeCopy.Execute(scenario);
        Assert.Single(scenario.Panels[0].SubBoards, l => l.BoardID == boardId);
        Assert.True(scenario.Boards.ContainsKey(boardId));
        removeCopy.UnExecute(scenario);
        Assert.Equal(2, scenario.Panels[0].SubBoards.Count(l => l.BoardID == boardId));

        // Removing the master takes the board and every layout of it, including the block 2 copy,
        // leaving only the root; undo restores the name and both layouts.
        var removeMaster = new RemoveBoardLayoutCommand(0, boardId, 1);
        removeMaster.Execute(scenario);
        Assert.False(scenario.Boards.ContainsKey(boardId));
        Assert.Same(root, scenario.Panels[0].SubBoards.Single());
        removeMaster.UnExecute(scenario);
        Assert.Equal("SUB", scenario.Boards[boardId].Name);
        Assert.Equal(new[] { 1, 2 }, scenario.Panels[0].SubBoards.Where(l => l.BoardID == boardId).Select(l => l.BlockID).OrderBy(b => b));

        // The panel's first layout is not removed, so undo leaves three layouts: the root and both
        // SUB layouts.
        var removeFirst = new RemoveBoardLayoutCommand(0, root.BoardID, 0);
        removeFirst.Execute(scenario);
        Assert.Same(root, scenario.Panels[0].SubBoards[0]);
        Assert.True(scenario.Boards.ContainsKey(root.BoardID));
        removeFirst.UnExecute(scenario);
        Assert.Equal(3, scenario.Panels[0].SubBoards.Count);
    }
}

public class SerialisationTests
{
    /// <summary>
    /// CompositeResolver uses the first resolver that has a formatter for a type, so OpenCV types
    /// go through OpenCVSharpTypeResolver and everything else falls back to StandardResolver.
    /// </summary>
    private static readonly MessagePackSerializerOptions options = MessagePackSerializerOptions.Standard
        .WithResolver(CompositeResolver.Create(OpenCVSharpTypeResolver.Instance, StandardResolver.Instance));

    private static T RoundTrip<T>(T value) =>
        MessagePackSerializer.Deserialize<T>(MessagePackSerializer.Serialize(value, options), options);

    /// <summary>
    /// The raw array is serialised as a plain MessagePack array; the deserialiser wraps the
    /// formatter's error, and its inner message shows that the formatter rejected the shape.
    /// </summary>
    private static void AssertInvalid<T>(object[] data)
    {
        var bytes = MessagePackSerializer.Serialize(data, options);
        var e = Assert.Throws<MessagePackSerializationException>(() => MessagePackSerializer.Deserialize<T>(bytes, options));
        Assert.Equal("invalid format", e.InnerException.Message);
    }

    [Fact]
    public void Scenario_RoundTrips()
    {
        var scenario = new Scenario();
        var boardId = Guid.NewGuid();
        new AddNewBoardCommand(0, boardId, "SUB", 1).Execute(scenario);
        new ChangeBoardOutlineCommand(0, boardId, 1, 0, 0, 0, 0, 1.5, 2.5, 30, 40).Execute(scenario);
        // Moving to index 1 creates a second panel, which the copy must keep.
        scenario.CurrentPanelIndex = 1;

        var copy = RoundTrip(scenario);

        Assert.Equal(2, copy.Panels.Count);
        // Keys are sorted because dictionary order is not guaranteed to match after
        // deserialisation.
        Assert.Equal(scenario.Boards.Keys.OrderBy(k => k), copy.Boards.Keys.OrderBy(k => k));
        Assert.Equal(new Size2d(30, 40), copy.Boards[boardId].Size);
        var layout = copy.Panels[0].SubBoards.Single(l => l.BoardID == boardId);
        Assert.Equal((1, true, 1.5, 2.5), (layout.BlockID, layout.IsMaster, layout.PoseX, layout.PoseY));
    }

    [Fact]
    public void ImagesMatricesAndOpenCvTypes_RoundTrip()
    {
        // Width 6 and height 4; Set(3, 5) writes row 3, column 5, which lies inside 4 rows and 6
        // columns.
        using var image = new HMapImage(6, 4);
        image.cimg.Set(3, 5, new Vec4b(1, 2, 3, 4));
        image.hmap.Set(3, 5, (ushort)40000);
        using var copy = RoundTrip(image);
        Assert.Equal((6, 4, MatType.CV_8UC4, MatType.CV_16UC1), (copy.Width, copy.Height, copy.cimg.Type(), copy.hmap.Type()));
        Assert.Equal(new Vec4b(1, 2, 3, 4), copy.cimg.At<Vec4b>(3, 5));
        Assert.Equal(40000, copy.hmap.At<ushort>(3, 5));
        // An untouched height pixel must read 32768 after the round trip, so the initial fill is
        // carried through as well.
        Assert.Equal(32768, copy.hmap.At<ushort>(0, 0));

        // MatD23 is compared with its own Equal method, on a translation times a rotation.
        Assert.True(RoundTrip(MatD23.TranslateMat(1, 2) * MatD23.RotateMat(0.3)).Equal(MatD23.TranslateMat(1, 2) * MatD23.RotateMat(0.3)));
        Assert.Equal(new Rect(1, 2, 3, 4), RoundTrip(new Rect(1, 2, 3, 4)));
        Assert.Equal(new Rect2d(1.5, 2, 3, 4), RoundTrip(new Rect2d(1.5, 2, 3, 4)));
        Assert.Equal(new Size(5, 6), RoundTrip(new Size(5, 6)));
        Assert.Equal(new Size2d(5.5, 6), RoundTrip(new Size2d(5.5, 6)));
        Assert.Equal(new Point(7, 8), RoundTrip(new Point(7, 8)));
        Assert.Equal(new Point2f(7.5f, 8), RoundTrip(new Point2f(7.5f, 8)));
        Assert.Equal(new Point2d(7.25, 8), RoundTrip(new Point2d(7.25, 8)));
    }

    [Fact]
    public void WrongElementCountsAndMatBlobsAreRejected()
    {
        // Each array has the wrong number of elements for its type; for example, Rect2d needs X,
        // Y, Width and Height but gets three values.
        AssertInvalid<Rect2d>(new object[] { 1.0, 2.0, 3.0 });
        AssertInvalid<Rect>(new object[] { 1, 2, 3, 4, 5 });
        AssertInvalid<Size2d>(new object[] { 1.0 });
        AssertInvalid<Point>(new object[] { 1, 2, 3 });

        // A 2 x 2 CV_8UC1 Mat: type, flags, dims, row width, data.
        AssertInvalid<Mat>(new object[] { 0, 0, new[] { 2, 2 } });
        // A row width of 3 does not fit 2 columns of one byte, so this is rejected even though 6
        // bytes are present.
        AssertInvalid<Mat>(new object[] { 0, 0, new[] { 2, 2 }, 3, new byte[6] });
        // Three bytes are fewer than the 2 x 2 = 4 that the rows need.
        AssertInvalid<Mat>(new object[] { 0, 0, new[] { 2, 2 }, 2, new byte[3] });
        var mat = MessagePackSerializer.Deserialize<Mat>(MessagePackSerializer.Serialize(new object[] { 0, 0, new[] { 2, 2 }, 2, new byte[] { 1, 2, 3, 4 } }, options), options);
        // Rows are read with a width of 2, so (1, 1) is byte 1 * 2 + 1 = 3, which holds the value
        // 4.
        Assert.Equal(4, mat.At<byte>(1, 1));
    }
}
