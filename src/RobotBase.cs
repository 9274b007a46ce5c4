using log4net;
using OpenCvSharp;

namespace mireRa
{
    /// <summary>
    /// The XYZ stage that carries the camera. Property changes are posted through sc. The machine
    /// itself (its motion controller and link) is not driven here: the stage stands at the logical
    /// origin once Initialize has run.
    /// </summary>
    public class RobotBase : PostingNotifier
    {
        private ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Without the machine (-o).
        /// </summary>
        public bool OfflineMode { get; set; }

        /// <summary>
        /// Machine coordinates of the logical origin (x, y and the reference height z).
        /// </summary>
        public Point3i Offset { get; set; }

        private string _statusMessage;
        public string StatusMessage
        {
            get { return _statusMessage; }
            private set
            {
                _logger.Info(value);
                SetProperty(ref _statusMessage, value);
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            private set { SetProperty(ref _isBusy, value); }
        }

        /// <summary>
        /// Stage position in logical coordinates (unit: um).
        /// </summary>
        public Point2d LogicalPos { get; private set; }

        /// <summary>
        /// Stage pose: the translation to LogicalPos.
        /// </summary>
        public MatD23 PoseMat
        {
            get { return MatD23.TranslateMat(LogicalPos); }
        }

        /// <summary>
        /// Each step yields, so that on sc's thread the notifications posted for it are handled
        /// (reading the values they name) before the next step, and before the caller's own status
        /// after the await.
        /// </summary>
        public async Task Initialize()
        {
            IsBusy = true;
            StatusMessage = OfflineMode ? "ステージ初期化中 (オフライン)" : "ステージ初期化中";
            await Task.Yield();

            LogicalPos = new Point2d(0, 0);
            StatusMessage = $"ステージ原点 (機械座標 {Offset.X}, {Offset.Y}, {Offset.Z})";
            await Task.Yield();

            IsBusy = false;
        }
    }
}
