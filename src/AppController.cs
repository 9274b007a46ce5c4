/*
 * Central controller that owns the robot, the current scenario, the grabbed camera image and the
 * application and controller state, and publishes changes through change-notifying properties. Run
 * creates a fresh scenario and picks the UI culture. It builds the robot with offsets from
 * SysConfig and forwards the robot's status and busy changes. It then starts robot initialisation
 * without waiting and spins a background loop until Shutdown cancels it. GetImage decodes shot
 * images into GrabImage, and the micrometre-to-pixel transforms are derived from the robot pose
 * and SysConfig.UMDot. Scenario changes and alerts are delivered to subscribers through sc.Post.
 */
using log4net;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using static mireRa.AppController;

namespace mireRa
{
    public class AppController : PostingNotifier
    {
        #region Public properties
        private log4net.ILog _logger
            = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Properties - Robo
        private RobotBase _robo;
        public RobotBase Robo {
            get { return _robo; }
            private set { _robo = value; }
        }
        #endregion

        #region Properties - Scenario

        private bool _isRoboBusy;
        public bool IsRoboBusy
        {
            get { return _isRoboBusy; }
            set { SetProperty(ref _isRoboBusy, value); }
        }

        private Scenario _currentScenario;
        /// <summary>
        /// Assigning the same instance does nothing. Each different instance gets a Changed handler
        /// that sets IsScenarioChanged at once and then posts ScenarioChanged with cause Changed
        /// through sc. If sc is null, the flag is still set but no event is raised.
        /// </summary>
        public Scenario Scenario { 
            get { return _currentScenario; }
            set
            {
                if(_currentScenario == value) return;
                _currentScenario = value;
                _currentScenario.Changed += (object s, EventArgs args) =>
                  {
                      IsScenarioChanged = true;
                      sc?.Post(x =>
                      {
                          ScenarioChanged?.Invoke(this, new ScenarioChangedEventArgs(ScenarioChangedEventArgs.EnumCauseType.Changed));
                      }, null);
                  };
            }
        }

        public bool _isScenarioChanged;   // Is scenario data changed since last saved?
        public bool IsScenarioChanged
        {
            get { return _isScenarioChanged; }
            set { SetProperty(ref _isScenarioChanged, value); }
        }

        private string _currentScenarioFilePath;
        public string CurrentScenarioFilePath
        {
            get { return _currentScenarioFilePath; }
            set
            {
                // Raises notifications for both the path and CurrentScenarioFileName, because the
                // name is derived from the path and has no setter of its own.
                if (_currentScenarioFilePath == value) return;
                _currentScenarioFilePath = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(CurrentScenarioFileName));
            }
        }

        public string CurrentScenarioFileName
        {
            // For example, a path ending in "\data\a.xml" yields "a.xml", and a null path yields
            // null.
            get => Path.GetFileName(CurrentScenarioFilePath);
        }
        #endregion

        #region Properties - Camera and Physical System
        public HMapImage GrabImage;
        public Mat MapImage;

        /// <summary>
        /// Pixel width times SysConfig.UMDot. For example, 1024 pixels with UMDot 10 gives a 10240
        /// µm field of view.
        /// </summary>
        public double ImageWidthUm
        {
            get
            {
                return ImageWidth * SysConfig.UMDot;
            }
        }
        public double ImageHeightUm
        {
            get
            {
                return ImageHeight * SysConfig.UMDot;
            }
        }

        public object ViewLockObj = new object();

        public int ImageWidth = 1024;
        public int ImageHeight = 1024;

        public SystemConfiguration SysConfig = new SystemConfiguration();

        /// <summary>
        /// For example, a 1024-pixel-wide image becomes 64 pixels wide at this scale.
        /// </summary>
        public const float MapImageScale = 0.0625f;   // 1/16


        #endregion

        #region Properties - Application State

        private enumApplicationMode _applicationMode = enumApplicationMode.TEACHING;
        public enumApplicationMode ApplicationMode
        {
            get { return _applicationMode; }
            set { SetProperty(ref _applicationMode, value); }
        }

        public bool CanEditScenario
        {
            get
            {
                // Editing is allowed only in TEACHING or SUPERVISOR mode. INSPECTION and
                // CONFIGURATION return false.
                return (ApplicationMode == enumApplicationMode.TEACHING ||
                        ApplicationMode == enumApplicationMode.SUPERVISOR);
            }
        }

        private enumControllerState _controllerState;
        public enumControllerState ControllerState
        {
            get { return _controllerState; }
            set { SetProperty(ref _controllerState, value); }
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get { return _statusMessage; }
            private set { SetProperty(ref _statusMessage, value); }
        }

        /// <summary>
        /// Each Conf* method signals one of these. An AutoResetEvent releases a single waiter and
        /// resets itself. A Set with no waiter stays signalled until the next wait consumes it, so
        /// several presses before a wait count as one.
        /// </summary>
        private AutoResetEvent prevBtnPushed = new AutoResetEvent(false);
        private AutoResetEvent nextBtnPushed = new AutoResetEvent(false);
        private AutoResetEvent goodBtnPushed = new AutoResetEvent(false);
        private AutoResetEvent ngBtnPushed = new AutoResetEvent(false);
        private AutoResetEvent cancelBtnPushed = new AutoResetEvent(false);

        public void ConfPrev()
        {
            prevBtnPushed.Set();
        }
        public void ConfNext()
        {
            nextBtnPushed.Set();
        }
        public void ConfGood()
        {
            goodBtnPushed.Set();
        }
        public void ConfNg()
        {
            ngBtnPushed.Set();
        }
        public void ConfCancel()
        {
            cancelBtnPushed.Set();
        }

        public bool DemoMode { get; set; }

        public bool StampDebugMode { get; set; }

        #endregion

        #region Properties - Catched Cell Data
        public List<CatchCellImage> CatchCellImageList = new List<CatchCellImage>();
        public String BarcodeListFilename = "BarcodeList.xml";
        #endregion
        #endregion

        #region Events

        public event EventHandler<ScenarioChangedEventArgs> ScenarioChanged;
        public event EventHandler ImageChanged;

        public class AlertArgs : EventArgs
        {
            public string message;
            public string caption;
        }

        public event EventHandler<AlertArgs> Alert;

        protected void RaiseAlert(string msg, string caption)
        {
            // The alert is logged synchronously on the calling thread, before the event is posted.
            _logger.Error($"Alert:[{caption}] {msg}");
            AlertArgs args = new AlertArgs();
            args.message = msg;
            args.caption = caption;
            // args is also passed as the Post state, but the lambda uses the captured args
            // directly.
            sc?.Post(x =>
            {
                Alert?.Invoke(this, args);
            }, args);
        }

        #endregion

        #region Public methods - Initialization
        public AppController()
        {
            // Field initialisers run before this body, so GrabImage gets the default 1024 x 1024
            // size.
            GrabImage = new HMapImage(ImageWidth, ImageHeight);
        }

        public async void InitRobo()
        {
            StatusMessage = "初期化処理中";
            // Run calls this without waiting, so READY is set only after Initialize completes,
            // while Run has already gone on to start the background loop.
            await Robo.Initialize();
            ControllerState = enumControllerState.READY;
            StatusMessage = "Ready.";
        }

        private CancellationTokenSource inspectionTaskCancellationTokenSource
            = new CancellationTokenSource();

        private CancellationTokenSource bgTaskCancellationTokenSource;

        public async void Run()
        {
            ControllerState = enumControllerState.INITIALIZING;
            StatusMessage = "初期化処理中";

            // A new Scenario goes through the setter, so its Changed handler is attached before
            // any edits.
            Scenario = new Scenario();

            // A PrgLanguage of 1 selects ja-JP and any other value selects en-US. Only the current
            // thread's UI culture is changed.
            if(SysConfig.PrgLanguage == 1)
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
            }
            else
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            }

            Robo = new RobotBase();
            Robo.sc = sc;
            Robo.OfflineMode = Program.CmdOptions.OfflineMode;

            // ReferenceHeightZ is cast to int, which truncates toward zero. For example, 12.7
            // becomes 12.
            Robo.Offset = new Point3i(
                SysConfig.MachineOffsetX,
                SysConfig.MachineOffsetY,
                (int)SysConfig.ReferenceHeightZ);

            // The handler is attached before InitRobo, so status and busy changes made during
            // initialisation are mirrored here. Property names other than these two are ignored.
            Robo.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {

                    case "StatusMessage":
                        StatusMessage = Robo.StatusMessage;
                        break;

                    case "IsBusy":
                        IsRoboBusy = Robo.IsBusy;
                        break;
                }
            };

            InitRobo();

            bgTaskCancellationTokenSource = new CancellationTokenSource();

            // Passing the token means Task.Run skips starting the task if it is already cancelled.
            // After that, the loop checks the same token itself.
            await Task.Run(BackgroundTask, bgTaskCancellationTokenSource.Token);
        }


        private void BackgroundTask()
        {
            // Polls continuously with no wait between checks, and exits only after Shutdown
            // cancels the token.
            do
            {
                if (bgTaskCancellationTokenSource.Token.IsCancellationRequested) break;
            }
            while (true);
        }

        public void Shutdown()
        {
            // Cancelling ends the loop, which lets the awaited task in Run complete.
            bgTaskCancellationTokenSource.Cancel();
        }

        #endregion

        #region Public methods - Image Handling
        public void InvalidateViewImage()
        {
            ImageChanged?.Invoke(this, new EventArgs());
        }

        public void RefreshViewImage(bool redraw = true)
        {
            // With redraw false this does nothing. ClearGrabImage uses that to clear without
            // notifying the view.
            if (redraw)
            {
                ImageChanged?.Invoke(this, new EventArgs());
            }

        }

        public void ClearGrabImage(bool redraw = true) {
            // Colour is set to opaque black (B,G,R,A = 0,0,0,255) and the height map to 0.
            // HMapImage.Clear uses 32768 for the height map instead.
            GrabImage.cimg.SetTo(new Scalar(0, 0, 0, 255));
            GrabImage.hmap.SetTo(new Scalar(0));
            RefreshViewImage(redraw);
        }


        /// <summary>
        /// Affine transformation mat from logical position (unit: um) to pixel position in the screen.
        /// </summary>
        public MatD23 LogicalToImageTMat
        {
            get
            {
                // Steps applied right to left: the inverse pose makes points robot-relative,
                // 1/UMDot turns µm into pixels, and the Y flip plus ImageHeight shift turn upward
                // Y into downward screen rows. With UMDot 10 and ImageHeight 1024, relative (100,
                // 50) µm becomes (10, 5) pixels and then (10, 1019) on screen.
                var invertedMat = this.RoboPoseMat.Invert();
                var scale = 1 / SysConfig.UMDot;

                var result
                    = MatD23.ScaleMat(scale, scale) * invertedMat;

                result = MatD23.TranslateMat(0.0, ImageHeight) * MatD23.ScaleMat(1, -1) * result;
                return result;
            }
        }

        /// <summary>
        /// Affine transformation mat from pixel position in the screen to logical position (unit: um)
        /// </summary>
        public MatD23 ImageToLogicalTMat
        {
            get {
                // The matrix is rebuilt on every read, so it always follows the robot's current
                // pose.
                return LogicalToImageTMat.Invert();
            }            
        }

        public Point2d LogicalRoboPos
        {
            get { return Robo.LogicalPos; }
        }

        public MatD23 RoboPoseMat
        {
            get { return Robo.PoseMat; }
        }

        public double RoboHorizMoveStep
        {
            // One step is MoveStep fields of view. For example, 1024 pixels x UMDot 10 x MoveStep
            // 0.5 gives 5120 µm.
            get { return ImageWidth * SysConfig.UMDot * SysConfig.MoveStep; }
        }

        public double RoboVertMoveStep
        {
            get { return ImageHeight * SysConfig.UMDot * SysConfig.MoveStep; }
        }
        #endregion

        #region Public methods - Tool state
        private enumMouseTool _currentTool;
        public enumMouseTool CurrentTool {
            get {
                return _currentTool;
            }
            set {
                if(_currentTool == value) { return; }

                _currentTool = value;
                RaisePropertyChanged();
            }
        }

        private double _currentStampToolAngle;
        public double CurrentStampToolAngle {
            get {
                return _currentStampToolAngle;
            }
            set {
                if(_currentStampToolAngle == value) { return; }

                // IEEERemainder returns a value in [-π, π], and adding 2π to negatives gives [0,
                // 2π). For example, 3.5π gives -0.5π, which becomes 1.5π.
                double newValue = Math.IEEERemainder(value, 2 * Math.PI);
                if(newValue < 0) { newValue += 2 * Math.PI; }

                _currentStampToolAngle = newValue;
                RaisePropertyChanged();
            }
        }

        #endregion

        #region Public methods - Mouse Event Handling

        public void OnMouseMove(Main3DViewControl view, System.Windows.Forms.MouseEventArgs args) {
            // Mouse moves are ignored unless the controller is READY and a board is selected.
            if (ControllerState != enumControllerState.READY) return;

            BoardLayout board = Scenario.CurrentBoard;
            if (board == null) return;
        }

        public Boolean IsDraggingSelectionRect { get; set; }
        private Rect2d _selectionRect;
        public Rect2d SelectionRect {
            get { 
                Rect2d result = _selectionRect;
                // Dragging up or left leaves a negative size, so the getter returns a normalised
                // copy. For example, X=100, Width=-30 becomes X=70, Width=30. The setter keeps the
                // raw signed value so the drag corner can keep moving.
                if(result.Width < 0) { result.X += result.Size.Width; result.Width *= -1; }
                if(result.Height < 0) { result.Y += result.Size.Height; result.Height *= -1; }

                return result;
            }
            set { 
                _selectionRect = value;
            }
        }

        public void OnMouseDown(Main3DViewControl view, System.Windows.Forms.MouseEventArgs args) {
            if(ControllerState != enumControllerState.READY) return;

            BoardLayout board = Scenario.CurrentBoard;
            if(board == null) return;

            // The display location is passed through the view's DPtoIP before logging.
            Point2f ip = view.DPtoIP(new Point2f(args.Location.X, args.Location.Y));
            _logger.Debug($"MouseDown DP=({args.Location.X},{args.Location.Y}) IP=({ip.X}, {ip.Y})");
        }

        public void OnMouseUp(Main3DViewControl view, System.Windows.Forms.MouseEventArgs args) {
            if(ControllerState != enumControllerState.READY) return;

            BoardLayout board = Scenario.CurrentBoard;
            if(board == null) return;

            Point2f ip = view.DPtoIP(new Point2f(args.Location.X, args.Location.Y));
            _logger.Debug($"MouseUp IP=({ip.X}, {ip.Y})");

            // clear
            IsDraggingSelectionRect = false;
        }
        #endregion


        public bool GetImage(int imagetype, byte[] buf)
        {
            // Type 1 fills GrabImage.cimg, type 2 fills GrabImage.hmap, and any other type changes
            // nothing but still returns true.
            switch (imagetype)
            {
                case 1:  // Color
                    try
                    {
                        using Mat decoded = Cv2.ImDecode(buf, ImreadModes.Color);
                        // The decoded three-channel BGR image is converted to BGRA so it matches
                        // cimg's four-channel layout. No ImageChanged is raised here, so the
                        // caller must refresh the view.
                        Cv2.CvtColor(decoded, GrabImage.cimg, ColorConversionCodes.BGR2BGRA, 0);
                    }
                    catch (Exception)
                    {
                        _logger.Error($"Failed to Load Shot Image. {imagetype}");
                        return false;
                    }
                    break;

                case 2:  // Gray scale (=> DepthMap)
                    try
                    {
                        using Mat decoded = Cv2.ImDecode(buf, ImreadModes.Unchanged);
                        // CopyTo reallocates hmap if the decoded size or type differs from it.
                        decoded.CopyTo(GrabImage.hmap);
                        ImageChanged?.Invoke(this, new EventArgs());

                    }
                    catch (Exception)
                    {
                        _logger.Error($"Failed to Load Shot Image. {imagetype}");
                        return false;
                    }

                    break;
            }
            return true;
        }

        #region Inner enums and definitions
        public enum enumApplicationMode
        {
            /// <summary>
            /// Numbering starts at 1, so TEACHING is 2, CONFIGURATION 3 and SUPERVISOR 4.
            /// </summary>
            INSPECTION = 1,
            TEACHING,
            CONFIGURATION,
            SUPERVISOR,
        }

        public enum enumControllerState
        {
            INITIALIZING = 0,
            READY,
            INSPECTING,
            INTERACTIVECHECKING,
        }

        public enum enumMouseTool
        {
            MToolSelector = 0,
            MToolNewRect,
            MToolNewStampRef,
            MToolNewLineSeg,
            MToolNewEllipse,
        }
        #endregion
    }
}
