using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

// The controller and the native library are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mireRa.Tests;

/// <summary>
/// Runs test bodies on one STA thread whose Windows Forms synchronization context serves
/// Program.Controller, as Program.Main sets it up. (Mono's context posts to the first thread that
/// made one, so every test shares this thread.)
/// </summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> work = new();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            while (true)
            {
                if (work.TryTake(out Action body, 10)) body();
                Application.DoEvents();
            }
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception error = null;
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception e)
            {
                error = e;
            }
            done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the UI thread did not finish");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Pumps messages until the condition holds.
    /// </summary>
    public static void WaitFor(Func<bool> condition, string what = "condition")
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Runs Program.Controller as Program.Main does and waits until it is READY; call on the UI
    /// thread, and Shutdown (or close the MainForm) afterwards.
    /// </summary>
    public static AppController StartController(CmdOptions options = null, Action<AppController> running = null)
    {
        typeof(Program).GetField("_cmdOptions", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, options ?? new CmdOptions());
        var ctrl = Program.Controller;
        ctrl.sc = SynchronizationContext.Current;
        ctrl.Run();
        running?.Invoke(ctrl);
        WaitFor(() => ctrl.ControllerState == AppController.enumControllerState.READY
                      && ctrl.StatusMessage == "Ready." && !ctrl.IsRoboBusy, "READY");
        return ctrl;
    }

    /// <summary>
    /// Shows a MainForm on a started controller, as Program.Main does, and closes it at the end.
    /// </summary>
    public static void WithMainForm(Action<MainForm, Main3DViewControl> body)
    {
        Run(() =>
        {
            StartController();
            using var form = new MainForm();
            form.Show();
            var view = form.Controls.OfType<Main3DViewControl>().Single();
            WaitFor(() => view.IsHandleCreated && form.Visible, "the main window");
            try
            {
                body(form, view);
            }
            finally
            {
                form.Close();
            }
        });
    }

    /// <summary>
    /// Delivers a mouse event to a control as its window procedure does (OnMouseDown etc.).
    /// </summary>
    public static void Mouse(Control control, string handler, int x, int y, MouseButtons button = MouseButtons.Left)
    {
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(MouseEventArgs) }, null)
            .Invoke(control, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
    }
}

/// <summary>
/// Collects what the program logs through log4net in this process.
/// </summary>
internal static class Logs
{
    private static readonly MemoryAppender memory = Configure();

    private static MemoryAppender Configure()
    {
        var appender = new MemoryAppender();
        BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly), appender);
        ((Hierarchy)LogManager.GetRepository(typeof(Program).Assembly)).Root.Level = Level.All;
        return appender;
    }

    public static void Clear() => memory.Clear();

    public static LoggingEvent[] Events => memory.GetEvents();

    public static string Text => string.Join("\n", Events.Select(e => $"{e.Level} {e.LoggerName} - {e.RenderedMessage}"));
}

/// <summary>
/// Collects what the native library reports through its log callback in this process.
/// </summary>
internal static class NativeLog
{
    private static readonly ConcurrentQueue<string> messages = new();
    private static readonly Main3DViewLIB.LogCallbackDelegate callback = (level, msg) => messages.Enqueue(msg);

    static NativeLog()
    {
        Main3DViewLIB.SetLogCallback(callback);
    }

    public static void Clear()
    {
        while (messages.TryDequeue(out _)) { }
    }

    public static string[] Messages => messages.ToArray();
}

/// <summary>
/// Runs the built program with mono, as a user starts it, and closes its main window the way a
/// window manager does (WM_DELETE_WINDOW).
/// </summary>
internal static class ProgramProcess
{
    public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string LogFile = Path.Combine(OutDir, "logs", "InspectionViewer.log");
    public const string Title = "InspectionViewer - ";

    /// <summary>
    /// Program.startFile: the starter program looked up in the working folder.
    /// </summary>
    public static string StartFile =>
        (string)typeof(Program).GetField("startFile", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

    public static string NewWorkDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "inspectionviewer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Starts the program, waits for its window and its first frame, closes the window and waits
    /// for the program to exit. Returns the window title and what the run added to the log.
    /// </summary>
    public static (string Title, string Log) Run(string workDir, string args)
    {
        long start = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(OutDir, "InspectionViewer.exe")}\" {args}")
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
        };
        using var process = Process.Start(info);
        string title = null;
        try
        {
            Ui.WaitFor(() => (title = X11.FindWindow(Title, false)) != null && ReadLog(start).Contains("Main3DView - Frame"), "the program's window");
            X11.FindWindow(Title, true);
            Assert.True(process.WaitForExit(30000), "the program did not exit");
        }
        finally
        {
            if (!process.HasExited) process.Kill();
        }
        return (title, ReadLog(start));
    }

    private static string ReadLog(long start)
    {
        if (!File.Exists(LogFile)) return "";
        using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(start, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }
}

/// <summary>
/// The few Xlib calls that find a top-level window by its title and close it.
/// </summary>
internal static class X11
{
    private const string Lib = "libX11.so.6";
    [DllImport(Lib)] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(Lib)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(Lib)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(Lib)] private static extern int XQueryTree(IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [DllImport(Lib)] private static extern int XFetchName(IntPtr display, IntPtr w, out IntPtr name);
    [DllImport(Lib)] private static extern int XFree(IntPtr data);
    [DllImport(Lib)] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport(Lib)] private static extern int XSendEvent(IntPtr display, IntPtr w, bool propagate, IntPtr mask, long[] ev);
    [DllImport(Lib)] private static extern int XFlush(IntPtr display);

    /// <summary>
    /// The title of the first top-level window whose title contains the text, or null; with
    /// close, that window is sent WM_DELETE_WINDOW.
    /// </summary>
    public static string FindWindow(string text, bool close)
    {
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        Assert.NotEqual(IntPtr.Zero, display);
        try
        {
            XQueryTree(display, XDefaultRootWindow(display), out _, out _, out IntPtr children, out int count);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    IntPtr w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                    if (XFetchName(display, w, out IntPtr name) == 0 || name == IntPtr.Zero) continue;
                    string title = Marshal.PtrToStringAnsi(name);
                    XFree(name);
                    if (!title.Contains(text)) continue;
                    if (close)
                    {
                        // XClientMessageEvent: type, serial, send_event, display, window,
                        // message_type, format, data.l[5], padded to the size of an XEvent.
                        var ev = new long[24];
                        ev[0] = 33;
                        ev[3] = (long)display;
                        ev[4] = (long)w;
                        ev[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
                        ev[6] = 32;
                        ev[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
                        XSendEvent(display, w, false, IntPtr.Zero, ev);
                        XFlush(display);
                    }
                    return title;
                }
                return null;
            }
            finally
            {
                if (children != IntPtr.Zero) XFree(children);
            }
        }
        finally
        {
            XCloseDisplay(display);
        }
    }
}
