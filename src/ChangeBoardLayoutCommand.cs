/*
 * Undoable commands that change how a board is placed in a panel: moving a layout's pose, changing
 * a board's outline, and removing layouts. Each command finds its target by panel index plus the
 * pair of board ID and block ID, and takes the first match in the panel's SubBoards. The move and
 * outline commands keep both old and new values. Their Update methods replace only the new values,
 * so Execute can be applied again with a later target while UnExecute still restores the original.
 * Removal records what it took out during Execute so that UnExecute can put it back.
 */
using OpenCvSharp;

namespace mireRa;

public class MoveBoardLayoutCommand : ICommand
{
    public readonly int PanelIndex;
    public readonly Guid BoardID;
    public readonly int BlockID;
    private double oldX;
    private double oldY;
    private double oldQ;
    private double newX;
    private double newY;
    private double newQ;

    public string Name { get { return "Move the board layout"; } }

    public MoveBoardLayoutCommand(int panelIndex, Guid boardid, int blockid, double oldx, double oldy, double oldq, double newx, double newy, double newq)
    {
        PanelIndex = panelIndex;
        BoardID = boardid;
        BlockID = blockid;
        oldX = oldx;
        oldY = oldy;
        oldQ = oldq;
        newX = newx;
        newY = newy;
        newQ = newq;
    }

    public void Update(double newx, double newy, double newq)
    {
        newX = newx;
        newY = newy;
        newQ = newq;
    }

    public void Execute(Scenario scenario)
    {
        // An out-of-range panel index or a missing layout makes both directions a no-op.
        if (PanelIndex < 0 || PanelIndex >= scenario.Panels.Count) return;
        // A board can have several layouts in one panel, so the block ID selects which one moves;
        // if the ID pair repeats, the first match wins.
        var layout = scenario.Panels[PanelIndex].SubBoards.Find(layout => layout.BoardID == BoardID && layout.BlockID == BlockID);
        if (layout == null) return;
        layout.PoseX = newX;
        layout.PoseY = newY;
        layout.PoseQ = newQ;
    }

    public void UnExecute(Scenario scenario)
    {
        if (PanelIndex < 0 || PanelIndex >= scenario.Panels.Count) return;
        var layout = scenario.Panels[PanelIndex].SubBoards.Find(layout => layout.BoardID == BoardID && layout.BlockID == BlockID);
        if (layout == null) return;
        layout.PoseX = oldX;
        layout.PoseY = oldY;
        layout.PoseQ = oldQ;
    }
}

public class ChangeBoardOutlineCommand : ICommand
{
    public readonly int PanelIndex;
    public readonly Guid BoardID;
    public readonly int BlockID;
    private double oldX;
    private double oldY;
    private double oldWidth;
    private double oldHeight;
    private double newX;
    private double newY;
    private double newWidth;
    private double newHeight;
    public string Name { get { return "Change board outline"; } }

    public ChangeBoardOutlineCommand(int panelIndex, Guid boardid, int blockid, double oldx, double oldy, double oldWidth, double oldHeight, double newx, double newy, double newWidth, double newHeight)
    {
        PanelIndex = panelIndex;
        BoardID = boardid;
        BlockID = blockid;
        oldX = oldx;
        oldY = oldy;
        this.oldWidth = oldWidth;
        this.oldHeight = oldHeight;
        newX = newx;
        newY = newy;
        this.newWidth = newWidth;
        this.newHeight = newHeight;
    }

    public void Update(double newx, double newy, double newWidth, double newHeight)
    {
        newX = newx;
        newY = newy;
        this.newWidth = newWidth;
        this.newHeight = newHeight;
    }

    public void Execute(Scenario scenario)
    {
        if (PanelIndex < 0 || PanelIndex >= scenario.Panels.Count) return;
        var layout = scenario.Panels[PanelIndex].SubBoards.Find(layout => layout.BoardID == BoardID && layout.BlockID == BlockID);
        if (layout == null) return;
        // The board definition must exist as well; if it is missing, the layout position is not
        // changed either.
        if (!scenario.Boards.ContainsKey(BoardID)) return;

        layout.PoseX = newX;
        layout.PoseY = newY;
        // Position is written to the layout, but size is written to the board definition shared
        // through scenario.Boards, so every layout of this board sees the new size; the rotation
        // PoseQ is left as it is.
        scenario.Boards[layout.BoardID].Size = new Size2d(newWidth, newHeight);
    }

    public void UnExecute(Scenario scenario)
    {
        if (PanelIndex < 0 || PanelIndex >= scenario.Panels.Count) return;
        var layout = scenario.Panels[PanelIndex].SubBoards.Find(layout => layout.BoardID == BoardID && layout.BlockID == BlockID);
        if (layout == null) return;
        if (!scenario.Boards.ContainsKey(BoardID)) return;
        layout.PoseX = oldX;
        layout.PoseY = oldY;
        scenario.Boards[layout.BoardID].Size = new Size2d( oldWidth, oldHeight);
    }
}

public class RemoveBoardLayoutCommand : ICommand
{
    public readonly int PanelIndex;
    public readonly Guid BoardID;
    public readonly int BlockID;

    private List<BoardLayout> layouts = new List<BoardLayout>();
    private BoardDef boardDef;

    public string Name { get { return "Remove the board layout"; } }

    public RemoveBoardLayoutCommand(int panelIndex, Guid boardid, int blockid)
    {
        PanelIndex = panelIndex;
        BoardID = boardid;
        BlockID = blockid;
    }
    public void Execute(Scenario scenario)
    {
        var boardlayout = scenario.Panels[PanelIndex].SubBoards.Find(layout => layout.BoardID == BoardID && layout.BlockID == BlockID);
        // The first layout in the panel is never removed. In that case Execute returns without
        // changes and the stored fields keep their previous values, so on a fresh command
        // UnExecute adds nothing back.
        if (scenario.Panels[PanelIndex].SubBoards[0] == boardlayout) return;

        // Removing a master layout removes the whole board: every layout of this board in the
        // panel plus its definition, all saved for undo. For example, with a master at block 1 and
        // copies at blocks 2 and 3, all three go; removing copy 3 alone takes out only that
        // layout.
        if (boardlayout.IsMaster)
        {
            layouts = scenario.Panels[PanelIndex].SubBoards.FindAll(a => a.BoardID == BoardID);
            boardDef = scenario.Boards[BoardID];
            scenario.Panels[PanelIndex].SubBoards.RemoveAll(a => a.BoardID == BoardID);
            scenario.Boards.Remove(BoardID);
        }
        else
        {
            // Clearing boardDef stops UnExecute from adding back a definition that was never
            // removed.
            boardDef = null;
            layouts = new List<BoardLayout>();
            layouts.Add(boardlayout);
            scenario.Panels[PanelIndex].SubBoards.Remove(boardlayout);
        }
    }

    public void UnExecute(Scenario scenario)
    {
        if (boardDef != null)
        {
            scenario.Boards.Add(BoardID, boardDef);
        }

        // Restored layouts are appended to the end of SubBoards, so their order in the list can
        // differ from the order before Execute.
        foreach (var layout in layouts)
        {
            scenario.Panels[PanelIndex].SubBoards.Add(layout);
        }
    }
}
