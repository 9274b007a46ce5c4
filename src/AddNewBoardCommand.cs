/*
 * Undoable edit commands for a scenario's boards. Each command stores what it needs at
 * construction, applies its change to the Scenario passed to Execute, and reverses it in UnExecute
 * against that same Scenario. Renaming changes only the board definition in scenario.Boards.
 * Adding a board creates a definition and, for a valid panel index, a master layout in that panel.
 * Adding a layout places another copy of an existing board in a panel. UnExecute uses fields set
 * by the constructor or by the preceding Execute, so it is meant to follow Execute.
 */
namespace mireRa;

public class RenameBoardCommand : ICommand
{
    public readonly Guid BoardID;
    private string newName;
    private string oldName;


    public string Name { get { return "Rename the board"; } }

    public RenameBoardCommand(Guid boardid, string oldName, string newName)
    {
        BoardID = boardid;
        this.oldName = oldName;
        this.newName = newName;
    }

    public void Execute(Scenario scenario)
    {
        // If the board is no longer in scenario.Boards, Execute and UnExecute both do nothing, so
        // renaming a removed board is skipped silently.
        if (!scenario.Boards.ContainsKey(BoardID)) return;


        scenario.Boards[BoardID].Name = newName;
    }

    public void UnExecute(Scenario scenario)
    {
        if (!scenario.Boards.ContainsKey(BoardID)) return;
        scenario.Boards[BoardID].Name = oldName;
    }
}

public class AddNewBoardCommand : ICommand
{
    private Guid _boardid;
    private string _name;
    private int _panelIndex;
    private int _blockid;


    public AddNewBoardCommand(int panelIndex, Guid boardid, string name, int blockid)
    {
        _panelIndex = panelIndex;
        _boardid = boardid;
        _name = name;
        _blockid = blockid;
    }
    public string Name { get { return "Add a new board"; } }

    public void Execute(Scenario scenario)
    {
        var boarddef = new BoardDef();
        boarddef.ID = _boardid;
        boarddef.Name = _name;
        scenario.Boards.Add(boarddef.ID, boarddef);
        // The board definition is added even when the panel index is out of range; in that case no
        // layout is created.
        if (0 <= _panelIndex && _panelIndex < scenario.Panels.Count)
        {
            BoardLayout layout = new BoardLayout();
            layout.BoardID = boarddef.ID;
            layout.IsMaster = true;
            layout.BlockID = _blockid;
            scenario.Panels[_panelIndex].SubBoards.Add(layout);
        }
    }

    public void UnExecute(Scenario scenario)
    {
        scenario.Boards.Remove(_boardid);

        if (0 <= _panelIndex && _panelIndex < scenario.Panels.Count)
        {
            // Removes every layout of this board in the panel, including copies added later by
            // AddNewLayoutCommand, not only the one Execute created.
            scenario.Panels[_panelIndex].SubBoards.RemoveAll(layout => layout.BoardID == _boardid);
        }
    }

}

public class AddNewLayoutCommand : ICommand
{
    private int _panelIndex;
    private System.Guid _boardid;

    private int _blockid;
    private BoardLayout _layout;

    public string Name { get { return "Add a new layout"; } }

    public AddNewLayoutCommand(int panelIndex, Guid boardid, int blockid)
    {
        _panelIndex = panelIndex;
        _boardid = boardid;
        _blockid = blockid;
    }
    public void Execute(Scenario scenario)
    {
        if (_panelIndex < 0 || _panelIndex >= scenario.Panels.Count) return;


        _layout = new BoardLayout();
        _layout.BoardID = _boardid;
        var masterlayout = scenario.Panels[_panelIndex].SubBoards.Find(b => b.BoardID == _boardid && b.IsMaster);
        // The new layout is master only when the panel has no master layout for this board yet;
        // the first copy placed becomes master and later copies do not.
        _layout.IsMaster = (masterlayout == null);
        _layout.BlockID = _blockid;
        scenario.Panels[_panelIndex].SubBoards.Add(_layout);
    }

    public void UnExecute(Scenario scenario)
    {
        if (_panelIndex < 0 || _panelIndex >= scenario.Panels.Count) return;
        // Removes the layout object stored by Execute, so this must follow an Execute that got
        // past the index check.
        scenario.Panels[_panelIndex].SubBoards.Remove(_layout);
    }
}
