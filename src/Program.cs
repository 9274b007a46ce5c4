/*
 * Starts a single-instance Windows Forms application. A named mutex keyed on the product name
 * gates startup. Command-line options are then parsed, falling back to defaults, and Main3DViewLIB
 * log output is routed into log4net. The controller receives the UI synchronization context and a
 * clamped mode before the main form runs. After the form closes, an external starter program may
 * be launched, and exceptions left uncaught on any thread end in a fatal dialog.
 */
using CommandLine;
using log4net;
using log4net.Config;
using Main3DViewLIB;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace mireRa
{
	static class Program
	{
		private static ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static ILog _main3DViewLogger = LogManager.GetLogger("Main3DView");
		/// <summary>
		/// Created and acquired in Main and closed in its finally block, so a second instance sees
		/// it as held only while this one is running.
		/// </summary>
		private static Mutex _mutex;

		/// <summary>
		/// A relative path, so both the existence check and the launch resolve it against the
		/// current working directory.
		/// </summary>
		const string startFile = "Elravio3dStart.exe";

		//ApplicationController
        private static AppController _controller = new AppController();
		public static AppController Controller { get { return _controller; } }

		//MainForm
		private static MainForm _mainForm;
		public static MainForm MainForm { get { return _mainForm; } }

		private static CmdOptions _cmdOptions;
		public static CmdOptions CmdOptions
		{
			get { return _cmdOptions; }
		}
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			// ログ設定 (log4net.config beside the exe)
			XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
			try
			{	// 既に同じソフトが起動していないかチェック
				_mutex = new Mutex(false, Application.ProductName);
				// A zero timeout returns at once; when another instance holds the mutex this is
				// false, and Main only logs its exit.
				if (_mutex.WaitOne(0, false))
				{	// 起動していなかったとき

					var assembly = Assembly.GetExecutingAssembly();
					var version = assembly.GetName().Version.ToString();
					_logger.Info($"Start {assembly.GetName().Name} Version.{version} ...");

					var args = Environment.GetCommandLineArgs();
					var parseResult = Parser.Default.ParseArguments<CmdOptions>(args);
					if (parseResult.Tag == ParserResultType.Parsed)
					{
						_cmdOptions = (parseResult as Parsed<CmdOptions>).Value;
					}
					else
					{
						// パースに失敗した場合も、初期化だけ実施して起動を続けさせる。
						// 3次元起動時にCmdOptionsが参照されるため。
						_cmdOptions = new CmdOptions();
					}
					// The first element of GetCommandLineArgs is the executable path, so it is
					// left out of the logged options.
					_logger.Info("Options: " + String.Join(" ", args.Skip(1)));

					Application.EnableVisualStyles();
					Application.SetCompatibleTextRenderingDefault(false);

					//未捕捉の例外ハンドラを追加
					Application.ThreadException += Application_ThreadException;
					AppDomain.CurrentDomain.UnhandledException += Program_UnhandledException;

					// Maps the integer levels from Main3DViewLIB onto log4net; any level not
					// listed falls to the default case and is dropped.
					Main3DViewLIB.SetLogCallback((int level,  string msg) =>
						{
							switch (level)
							{
							default:
								break;
							case (int)LogLevel.Info:
								_main3DViewLogger.Info(msg);
								break;
							case (int)LogLevel.Debug:
								_main3DViewLogger.Debug(msg);
								break;
							case (int)LogLevel.Fatal:
								_main3DViewLogger.Fatal(msg);
								break;

							case (int)LogLevel.Error:
								_main3DViewLogger.Error(msg);
								break;

							case (int)LogLevel.Warn:
								_main3DViewLogger.Warn(msg);
								break;
							case (int)LogLevel.Trace:
								// ILog has no Trace method, so the underlying logger is called
								// directly with Level.Trace.
								_main3DViewLogger.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, log4net.Core.Level.Trace, msg, null);
								break;
							}
						});

					// Makes code-page encodings beyond the built-in ones available through
					// Encoding.GetEncoding.
					Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

					//アプリケーションクラスを初期化
					_logger.Info("Initializing KGL System...");

					//メイン スレッドの同期コンテキストを取得しておく
					SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
					// Must follow SetSynchronizationContext, or Current would not be the WinForms
					// context the controller uses to reach the UI thread.
					Controller.sc = System.Threading.SynchronizationContext.Current;

					// Clamps the mode to INSPECTION..SUPERVISOR (1..4) before casting to the enum, so an
					// out-of-range option such as 0 or 9 becomes 1 or 4 instead of an undefined enum value.
					int appMode = Math.Max((int)AppController.enumApplicationMode.INSPECTION,
						Math.Min(CmdOptions.Mode, (int)AppController.enumApplicationMode.SUPERVISOR));

					Controller.ApplicationMode = (AppController.enumApplicationMode)appMode;
					Controller.Run();

					//MainForm の初期化
					_mainForm = new MainForm();

					//アプリケーション起動
					Application.Run(_mainForm);

					// Runs only after Application.Run returns, that is, after the main form has
					// closed; a negative value skips the launch.
					if (CmdOptions.Insp3DMode >= 0)
					{
						prgStart(startFile, CmdOptions.Insp3DMode, CmdOptions.User);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Fatal("Exception Occured! err=" + ex.Message);
			}
			finally
			{
				// The null check covers a Mutex constructor that threw before the field was
				// assigned.
				_mutex?.Close();
			}

			_logger.Info("Exit application.\n");
		}

		static void prgStart(string prgFile, int mode, string user)
		{
			_logger.Info("Elravio3dStart起動");
			// Process names carry no extension, so the lookup uses the bare file name; if the
			// starter is already running, nothing is launched.
			var processes = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(prgFile));
			if (processes.Length != 0)
			{
				_logger.Error("Elravio3dStart Length");
				return;
			}

			if (!System.IO.File.Exists(prgFile))
			{
				// プロセスの起動に失敗
				_logger.Error("Elravio3dStart Exists");
				return;
			}

			var processStartInfo = new ProcessStartInfo()
			{
				FileName = prgFile,
			};
			// For example, mode 2 and user abc give the arguments 2 "abc", and a null user gives 2
			// "".
			processStartInfo.Arguments = $"{mode} \"{user ?? string.Empty}\"";
			Process.Start(processStartInfo);
		}

		static void Program_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			//エラーダイアログを表示
			var frm = new FatalExceptionForm();
			// ExceptionObject need not be an Exception, and its ToString includes the stack trace
			// when it is one.
			frm.DetailMessage = "Message:\r\n" + (e.ExceptionObject?.ToString() ?? e.ToString());
			frm.ShowDialog();
			//アプリケーションを終了する
			Application.Exit();
		}

		static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
		{
			//NotImplementedExceptionは警告表示のみ
			if (e.Exception.GetType() == typeof(NotImplementedException))
			{
				// The check above compares exact types, so subclasses of NotImplementedException
				// still reach the fatal dialog; this case only warns and the application keeps
				// running.
				MessageBox.Show("未実装機能が実行されました", "エラー", MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return;
			}

			//エラーダイアログを表示
			var frm = new FatalExceptionForm();
			frm.DetailMessage = "Message:\r\n" + e.Exception.Message + "\r\n\r\nStackTrace:\r\n" + e.Exception.StackTrace;
			frm.ShowDialog();
			//アプリケーションを終了する
			Application.Exit();
		}
	}

	public class Win32API
	{
		public const int GWL_HWNDPARENT = -8;
		public const uint WM_NCACTIVATE = 0x0086;
		public const uint WM_CLOSE = 0x0010;

		[DllImport("user32.dll", EntryPoint = "SetWindowLong")]
		public static extern int SetWindowLong32(HandleRef hWnd, int nIndex, int dwNewLong);
		[DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
		public static extern IntPtr SetWindowLongPtr64(HandleRef hWnd, int nIndex, IntPtr dwNewLong);
		[DllImport("User32.dll", EntryPoint = "PostMessage")]
		public static extern int PostMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, UIntPtr lParam);

		/// <summary>
		/// A 32-bit user32 does not export SetWindowLongPtr, so the entry point is chosen by
		/// pointer size, and on 32-bit the new value is narrowed with ToInt32.
		/// </summary>
		public static IntPtr SetWindowLongPtr(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
		{
			if (IntPtr.Size == 8)
				return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
			else
				return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
		}
	}
}
