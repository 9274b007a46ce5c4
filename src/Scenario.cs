/*
 * Holds a job's data: settings, stamp definitions, board definitions keyed by Guid, and a list of
 * panels whose board layouts refer to boards by their ID. The constructor seeds one root board
 * named "ROOT-A" and one panel whose single master layout points at that board and is selected.
 * Setting CurrentPanelIndex can append a panel, together with its own root board and master
 * layout, and then moves the selection to the first layout of the current panel. CurrentBoard
 * reads and changes which layout in the current panel is selected. Members marked IgnoreMember,
 * such as selection, counts, judge and the current index, are runtime state that MessagePack does
 * not write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MessagePack;
using OpenCvSharp;

namespace mireRa;

[MessagePackObject(false)]
public class Scenario
{
  /// <summary>
  /// Judge codes stored in Panel.Judge. JUDGE_NONE is the value a new panel starts with.
  /// </summary>
  public const int JUDGE_NONE = -1;
  public const int JUDGE_OK = 0;
  public const int JUDGE_NG = 1;
  public const int JUDGE_KY = 2;

  /// <summary>
  /// The string Key names are used as the MessagePack keys for these fields.
  /// </summary>
  [Key("Settings")] public ScenarioSettings Settings = new();
  [Key("Stamps")] public Dictionary<Guid, StampDef> Stamps = new();
  [Key("Boards")] public Dictionary<Guid, BoardDef> Boards = new();
  [Key("Panels")] public List<Panel> Panels = new();

  public Scenario()
  {
    // root_board new
    var rootBoard = new BoardDef();
    rootBoard.Name = "ROOT-A";
    Boards.Add(rootBoard.ID,rootBoard);

    // Panel new
    var newPanel = new Panel();
    Panels.Add(newPanel);

    // BoardLayout new
    var newBoardLayout = new BoardLayout
    {
      BoardID = rootBoard.ID,
      BlockID =0,
      IsMaster = true,
      Selected = true,
    };
    newPanel.SubBoards.Add(newBoardLayout);
  }

  /// <summary>
  /// Clears the selection only in the current panel. Layouts in other panels keep their flags.
  /// </summary>
  public void UnSelectAllLayouts()
  {
    CurrentPanel.SubBoards.ForEach(b => b.Selected = false);
  }

  [IgnoreMember]
  public int CurrentPanelIndex
  {
    get => _currentPanelIndex;
    set
    {
      if (_currentPanelIndex == value)
      {
        return;
      }

      // The selection is cleared on the old panel before the index changes, because CurrentPanel
      // follows _currentPanelIndex.
      UnSelectAllLayouts();
      _currentPanelIndex = value;

      // Panel new
      if (value <= Panels.Count)
      {
        var idx = Panels.Count;
        while (Panels.Count <= value)
        {
          var rootBoard = new BoardDef { Name = "ROOT-" + (char)('A' + idx) };
          Boards.Add(rootBoard.ID, rootBoard);
          // newPanel
          var newPanel = new Panel();
          Panels.Add(newPanel);
          // newBoardLayout =>add CurrentPanel
          var newBoardLayout = new BoardLayout
          {
            BoardID = rootBoard.ID,
            BlockID = 0,
            IsMaster = true,
            Selected = true,
          };
          newPanel.SubBoards.Add(newBoardLayout);
        }
      }

      UnSelectAllLayouts();
      // Every panel created here or in the constructor starts with a master layout, so index 0
      // exists for those panels.
      CurrentPanel.SubBoards[0].Selected = true;
    }
  }

  [IgnoreMember]
  public Panel CurrentPanel => Panels[CurrentPanelIndex];

  [IgnoreMember]
  public BoardLayout CurrentBoard
  {
    get
    {
      // If no layout is selected, the getter falls back to the first layout without marking it as
      // selected.
      var board = CurrentPanel.SubBoards.Find(blk => blk.Selected);
      board ??= CurrentPanel.SubBoards[0];
      return board;
    }
    set
    {
      // The match is by reference. A layout that is not in the current panel's list leaves the
      // selection unchanged.
      var boardIdx = CurrentPanel.SubBoards.FindIndex(blk => blk == value);
      if (boardIdx < 0)
      {
        return;
      }

      CurrentPanel.SubBoards.ForEach(b => b.Selected = false);
      CurrentPanel.SubBoards[boardIdx].Selected = true;
    }
  }

  [IgnoreMember]
  private int _currentPanelIndex;

  /// <summary>
  /// Appends the first free numeric suffix. For example, with the names {"A", "A_1"} and the new
  /// name "A", it returns "A_2". A name that does not conflict is returned unchanged.
  /// </summary>
  private string AddSuffixIfConflicted(IEnumerable<string> names, string newName)
  {
    if (names.Contains(newName))
    {
      for (var num = 1; ; num++)
      {
        var str = newName + $"_{num}";
        if (!names.Contains(str))
        {
          newName = str;

          break;
        }
      }
    }

    return newName;
  }

  /// <summary>
  /// Leaves exactly one selected layout in the current panel: the first one.
  /// </summary>
  public void SoundnessCheck()
  {
    UnSelectAllLayouts();
    // リストの最初をアクティブにする
    CurrentPanel.SubBoards[0].Selected = true;
  }

  public void UnSelectStamp()
  {
    foreach (var def in Stamps.Values)
    {
      def.Selected = false;
    }

  }

  /// <summary>
  /// Count is not serialized, so resetting it does not alter saved data.
  /// </summary>
  public void ResetStampCount()
  {
    foreach(var def in Stamps.Values)
    {
      def.Count = 0;
    }
  }

  public event EventHandler? Changed;

  /// <summary>
  /// Sends a plain EventArgs, not a ScenarioChangedEventArgs.
  /// </summary>
  public void RaiseChangedEvent()
  {
    Changed?.Invoke(this, new EventArgs());
  }
}

[MessagePackObject(false)]
public class ScenarioSettings
{
  [Key("ID")]
  public int ID { get; set; } = 2;

}

[MessagePackObject(false)]
public class BoardDef
{
  [Key("Name")] public string Name;
  [Key("ID")] public Guid ID;
  [Key("Size")] public Size2d Size;
  [IgnoreMember]
  public Rect2d ExternalRect => new(0, 0, Size.Width, Size.Height);

  public BoardDef()
  {
    ID = Guid.NewGuid();
  }
}

// Block
[MessagePackObject(false)]
public class BoardLayout
{
  [Key("BrdID")] public Guid BoardID;
  [Key("BlkID")] public int BlockID;
  [Key("Master")] public bool IsMaster;
  [Key("X")] public double PoseX;
  [Key("Y")] public double PoseY;
  [Key("Q")] public double PoseQ;
  [IgnoreMember]
  public virtual MatD23 Pose => MatD23.TranslateMat(PoseX, PoseY) * MatD23.RotateMat(PoseQ);

  [IgnoreMember] public bool Selected { get; set; }

  [IgnoreMember] public bool IsTemporary { get; set; }

  public BoardLayout()
  {
    // Starts with a fresh Guid that matches no board. Scenario replaces it with a root board's ID.
    BoardID = Guid.NewGuid();
  }

  /// <summary>
  /// Copies only the stored placement fields. Selected is forced to false, and IsTemporary keeps
  /// its default.
  /// </summary>
  public BoardLayout(BoardLayout src)
  {
    // 配置情報
    BoardID = src.BoardID;
    BlockID = src.BlockID;
    IsMaster = src.IsMaster;
    PoseX = src.PoseX;
    PoseY = src.PoseY;
    PoseQ = src.PoseQ;
    Selected = false;
  }
}

// ROOT
[MessagePackObject(false)]
public class Panel
{
  [Key("PcbS")] public int PcbS;
  [Key("NgPcbS")] public int NgPcbS;
  [Key("NgKy")] public int NgKy;
  [Key("NgNg")] public int NgNg;
  [Key("Spent")] public int Spent;
  /// <summary>
  /// Not serialized, so it returns to JUDGE_NONE whenever a Panel is constructed.
  /// </summary>
  [IgnoreMember] public int Judge = Scenario.JUDGE_NONE;
  [Key("SubBrds")] public List<BoardLayout> SubBoards = new();
  [Key("PcbBarcode")] public string PcbBarcode  = "";
}

[MessagePackObject(false)]
public class StampDef {
  [Key("Name")] public string Name;
  [Key("LatestNum")] public int LatestNum;

  [IgnoreMember]
  public bool Selected { get; set; }

  [IgnoreMember]
  public int Count { get; set; }

  [Key("MissingNum")] public List<int> MissingNumber = new();
}

/// <summary>
/// Carries the reason a scenario changed, chosen from EnumCauseType.
/// </summary>
public class ScenarioChangedEventArgs : EventArgs
{
  public enum EnumCauseType
  {
    NewScenario,
    LoadScenario,
    AddNewObj,
    DragMove,
    DragEnd,
    Changed,
  }

  public EnumCauseType Cause { get; set; }

  public ScenarioChangedEventArgs(EnumCauseType cause)
  {
    Cause = cause;
  }
}
