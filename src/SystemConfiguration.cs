/*
 * Holds machine and application settings with their defaults. These include the micrometre-per-dot
 * scale, table travel limits, serial-port and TCP-client parameters, camera and robot selection,
 * calibration, eject and start positions, map window geometry, and barcode-file options. The class
 * is marked Serializable, and its data is plain public properties and fields apart from the
 * logger, which is excluded with NonSerialized. UMDnZ is the only property routed through
 * SetProperty, which skips the assignment when the value is unchanged.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Reflection;
using System.Xml.Serialization;
using log4net;

namespace mireRa;

[Serializable]
public class SystemConfiguration
{
    /// <summary>
    /// The logger is named after the declaring type, SystemConfiguration.
    /// </summary>
    [NonSerialized]
    private readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #region 自動保存対象

    public int Version { get; set; } = 1; // 設定ファイルのバージョン

    /// <summary>
    /// For example, 100 dots at 19.6 µm per dot cover 1960 µm.
    /// </summary>
    public double UMDot { get; set; } = 19.600;  // 単位 um[ﾏｲｸﾛﾒｰﾄﾙ]/dot[ﾄﾞｯﾄ]

    private double _umdnz = 0.5; // シミュレーションでのUM換算で移動可能な最小距離 [mm] シミュレーション時
    public double UMDnZ
    {
        get => _umdnz;
        // An assignment that matches the current value returns early without writing.
        set => SetProperty(ref _umdnz, value);
    }

    /// <summary>
    /// 350000 µm is 350 mm of X travel. The Y limit below uses the same value.
    /// </summary>
    public double TableLogicalMaxX { get; set; } = 350000; // X搬送機構上での限界値(最大座標値)  [μm]
    public double TableLogicalMaxY { get; set; } = 350000; // Y搬送機構上での限界値(最大座標値)  [μm]
    /// <summary>
    /// 80000 µm gives a Z travel limit of 80 mm.
    /// </summary>
    public double TableLogicalMaxZ { get; set; } =  80000; // Z搬送機構上での限界値(最大座標値)  [μm]

    public double MoveStep { get; set; } = 0.8;  // シミュレーション時、画面上での移動量[mm]

    /// <summary>シリアル通信ポート名</summary>
    public string Port { get; set; } = "COM1";

    /// <summary>ビットレート</summary>
    public int BaudRate { get; set; } = 115200;

    /// <summary>データビット数</summary>
    public int DataBits { get; set; } = 8;

    /// <summary>ストップビット数(ディジタル入力値を保持)</summary>
    public StopBits SelectStopBits { get; set; } = StopBits.One;

    /// <summary>パリティ指定(ディジタル入力値を保持)</summary>
    public Parity SelectParity { get; set; }

    /// <summary>フロー制御指定(ディジタル入力値を保持)</summary>
    public Handshake SelectHandshake { get; set; } = Handshake.None;

    // TCP Clientのセッティング
    public string CatchIpAddress { get; set; } = "127.0.0.1";
    /// <summary>
    /// The port that goes with CatchIpAddress for the TCP client connection.
    /// </summary>
    public int CatchPort { get; set; } = 5803;

    /// <summary>言語ID</summary>
    public int PrgLanguage { get; set; } = 1;

    #endregion

    /// <summary>
    /// Public fields with no initializer, so both start at 0.
    /// </summary>
    public int CameraType;
    public int RobotType;

    /// <summary>
    /// Set to 44000, which lies inside the 0 to 80000 Z range given by TableLogicalMaxZ.
    /// </summary>
    public double ReferenceHeightZ { get; set; } = 44000; // PCBなし状態におけるソアーカメラのZ座標
    public int CalibPositionX { get; set; }
    public int CalibPositionY { get; set; }
    public int CalibPositionZ { get; set; }
    public int TableLogicalMinX { get; set; }
    public int TableLogicalMinY { get; set; }
    public int TableLogicalMinZ { get; set; }
    public int MachineOffsetX { get; set; }
    public int MachineOffsetY { get; set; }
    /// <summary>
    /// The eject position defaults to the same value, 240844, in both X and Y.
    /// </summary>
    public int EjectPositionX   { get; set; } = 240844;
    public int EjectPositionY   { get; set; } = 240844;
    public int DataCreateStartPositionX { get; set; }
    public int DataCreateStartPositionY { get; set; }
    public int DataCreateStartPositionZ { get; set; }
    public int RegularOrigin { get; set; } = 0;
    public double MoveSabilityTime { get; set; } = 0.0;
    public double ChangeHeightWhenCalib { get; set; } = 0.0;
    public int MapWinLocationLeft { get; set; } = 100;
    public int MapWinLocationTop { get; set; } = 100;
    public int MapWinWidth { get; set; } = 700; // Mapウィンドウ　横幅
    public int MapWinHeight { get; set; } = 500; // Mapウィンドウ　縦幅 
    public string LastScenarioFilePath = "";
    public string VJCamDeviceIPAddress = "";
    public string VJCamModelName = "";

    public bool LoadLastScenarioFileAtBoot;
    public bool DrawingDebugInfo;
    public bool InteractiveCheckEnableObjHighlighting;
    public bool DispPcbHeightReal { get; set; }
    public bool HeightOrder { get; set; }
    public bool CatchUse { get; set; }
    public bool BarcodeRead { get; set; }
    public bool BarcodeAfter { get; set; }
    public bool CellSend { get; set; }
    public bool NotInsp { get; set; }
    public bool SymbolAutoSet;

    public bool DecodeCatch { get; set; }

    /// <summary>
    /// Stored as an ARGB integer taken from CornflowerBlue rather than as a Color.
    /// </summary>
    public int BGColor = Color.CornflowerBlue.ToArgb(); // macro/バーコードリーダー用

    public string BarFile_Folder { get; set; } = "";
    public int BarFile_Start { get; set; } = 1;
    public int BarFile_Len { get; set; } = 1;
    public int BarFile_Width { get; set; } = 100;
    public int BarFile_Height { get; set; } = 100;
    public bool BarFile_KeyInput;
    public bool BarFile_Reader { get; set; }
    public int BarFile_Type { get; set; }
    public bool BarFile_Blue { get; set; }
    public bool BarFile_Green { get; set; }
    public bool BarFile_Red { get; set; }
    public bool BarFile_Ignore { get; set; }
    public bool BarFile_Reverse { get; set; }
    public double BarFile_X { get; set; }
    public double BarFile_Y { get; set; }
    public double BarFile_Z { get; set; }
    public bool BarHalconUse { get; set; }

    /// <summary>
    /// Writes the value unless the field is non-null and Equals the new value. A null field is
    /// therefore always overwritten. No change notification is raised.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (field is not null && field!.Equals(value))
        {
            return;
        }
        field = value;
    }
}
