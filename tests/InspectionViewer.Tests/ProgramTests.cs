/*
 * Starts the program with command-line options through ProgramProcess.Run and checks the title,
 * log and starter launch that result, and calls the handlers Program.Main installs through
 * reflection. ProgramRunFixture makes one run that the start and logging tests share through
 * IClassFixture; the other classes start runs of their own or use the shared Program.Controller.
 */
using System.Reflection;
using log4net.Core;
using Main3DViewLIB;
using Xunit;

namespace mireRa.Tests;

/// <summary>
/// The program as a user starts it: one run with options, shared by the start and logging jobs.
/// </summary>
public class ProgramRunFixture
{
    public readonly string Title;
    public readonly string Log;

    /// <summary>
    /// -o runs without the machine, -m 3 gives the CONFIGURATION mode checked in the title, and -u
    /// and -p are checked here only as logged.
    /// </summary>
    public ProgramRunFixture()
    {
        (Title, Log) = ProgramProcess.Run(ProgramProcess.NewWorkDir(), "-o -m 3 -u bob -p prog");
    }
}

public class ProgramTests : IClassFixture<ProgramRunFixture>
{
    private readonly ProgramRunFixture run;

    public ProgramTests(ProgramRunFixture run)
    {
        this.run = run;
    }

    [Fact]
    public void Start_LogsStartAndOptions_AndShowsTheMainWindowInItsMode()
    {
        Assert.Contains("INFO  mireRa.Program - Start InspectionViewer Version.", run.Log);
        // The option string is logged exactly as passed.
        Assert.Contains("INFO  mireRa.Program - Options: -o -m 3 -u bob -p prog", run.Log);
        // With -o, RobotBase.Initialize starts with the offline status, which its setter logs.
        Assert.Contains("INFO  mireRa.RobotBase - ステージ初期化中 (オフライン)", run.Log);
        Assert.Equal(ProgramProcess.Title + "CONFIGURATION", run.Title);
        Assert.Contains("Exit application.", run.Log);
        // No -s: the starter is not started.
        Assert.DoesNotContain(Path.GetFileNameWithoutExtension(ProgramProcess.StartFile), run.Log);
    }

    [Fact]
    public void Logging_ConfigurationIsLoaded_AndNativeMessagesKeepTheirLevel()
    {
        // The native library's messages, at the levels it gave them.
        Assert.Contains("INFO  Main3DView - View created", run.Log);
        // The trailing space keeps the match to messages starting with that word, whatever follows
        // it.
        Assert.Contains("DEBUG Main3DView - Frame ", run.Log);
    }
}

/// <summary>
/// Options, as the program is started with them.
/// </summary>
public class ProgramOptionsTests
{
    /// <summary>
    /// Per the name, out-of-range numbers are clamped: 9 gives SUPERVISOR and 0 INSPECTION, while
    /// an unparsable value keeps the default, TEACHING.
    /// </summary>
    [Theory]
    [InlineData("-m 9", "SUPERVISOR")]
    [InlineData("-m 0", "INSPECTION")]
    [InlineData("-m x", "TEACHING")]
    public void Options_ModeIsClampedIntoApplicationMode_UnparsedOptionsLeaveTheDefault(string args, string mode)
    {
        var (title, _) = ProgramProcess.Run(ProgramProcess.NewWorkDir(), "-o " + args);

        Assert.Equal(ProgramProcess.Title + mode, title);
    }

    [Fact]
    public void Options_CanEditScenarioInTeachingAndSupervisorOnly()
    {
        var ctrl = Program.Controller;
        var saved = ctrl.ApplicationMode;
        try
        {
            // The Where lambda sets ApplicationMode as it tests each mode, lazily, when ToArray
            // runs in the assertion; the result keeps the enum's value order, and finally restores
            // the saved mode.
            var editable = Enum.GetValues(typeof(AppController.enumApplicationMode)).Cast<AppController.enumApplicationMode>()
                .Where(mode => { ctrl.ApplicationMode = mode; return ctrl.CanEditScenario; });

            Assert.Equal(new[] { AppController.enumApplicationMode.TEACHING, AppController.enumApplicationMode.SUPERVISOR }, editable.ToArray());
        }
        finally
        {
            ctrl.ApplicationMode = saved;
        }
    }

    [Fact]
    public void Starter_IsStartedWithModeAndUserOnceTheWindowHasClosed()
    {
        var dir = ProgramProcess.NewWorkDir();
        // starter.sh is copied under the starter's file name; the test then reads its arguments
        // from starter-args.txt, one per line.
        File.Copy(Path.Combine(ProgramProcess.OutDir, "starter.sh"), Path.Combine(dir, ProgramProcess.StartFile));
        var argsFile = Path.Combine(dir, "starter-args.txt");
        string[] StarterArgs(string args)
        {
            ProgramProcess.Run(dir, args);
            // Waits for the closing newline so a half-written file is not read.
            Ui.WaitFor(() => File.Exists(argsFile) && File.ReadAllText(argsFile).EndsWith("\n"), "the starter");
            var lines = File.ReadAllLines(argsFile);
            // Deleted so the next call waits for a fresh file.
            File.Delete(argsFile);
            return lines;
        }

        Assert.Equal(new[] { "2", "alice" }, StarterArgs("-o -s 2 -u alice"));
        // An absent user is passed as an empty argument.
        Assert.Equal(new[] { "0", "" }, StarterArgs("-o -s 0"));
    }

    [Fact]
    public void Starter_MissingFileIsLogged()
    {
        // A fresh work directory holds no starter file, so -s 1 logs an error naming it.
        var (_, log) = ProgramProcess.Run(ProgramProcess.NewWorkDir(), "-o -s 1");

        Assert.Contains("ERROR mireRa.Program - " + Path.GetFileNameWithoutExtension(ProgramProcess.StartFile) + " Exists", log);
    }
}

/// <summary>
/// The handlers that Program.Main installs.
/// </summary>
public class ProgramHandlerTests
{
    [Fact]
    public void Logging_NativeLevelsMapToLog4netLevels_UnknownLevelsAreDropped()
    {
        // The callback that Program.Main hands to the native library.
        var callback = typeof(Program).GetNestedTypes(BindingFlags.NonPublic)
            .SelectMany(t => t.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            .Single(m => m.Name.StartsWith("<Main>") && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(int), typeof(string) }));
        // A non-static method needs an instance of its declaring type, made through its non-public
        // constructor.
        var target = callback.IsStatic ? null : Activator.CreateInstance(callback.DeclaringType, true);
        var expected = new Dictionary<LogLevel, Level>
        {
            [LogLevel.Trace] = Level.Trace,
            [LogLevel.Debug] = Level.Debug,
            [LogLevel.Info] = Level.Info,
            [LogLevel.Warn] = Level.Warn,
            [LogLevel.Error] = Level.Error,
            [LogLevel.Fatal] = Level.Fatal,
        };

        Logs.Clear();
        foreach (var level in expected.Keys)
        {
            callback.Invoke(target, new object[] { (int)level, "message " + level });
        }
        // Level 99 is outside LogLevel, and the count check below proves it logs nothing.
        callback.Invoke(target, new object[] { 99, "unknown" });

        var events = Logs.Events;
        Assert.Equal(expected.Count, events.Length);
        // Every native message goes to the Main3DView logger.
        Assert.All(events, e => Assert.Equal("Main3DView", e.LoggerName));
        foreach (var pair in expected)
        {
            Assert.Equal(pair.Value, events.Single(e => e.RenderedMessage == "message " + pair.Key).Level);
        }
    }

    [Fact]
    public void ErrorDialog_ShowsTheException_NotImplementedOnlyWarns()
    {
        var handler = typeof(Program).GetMethod("Application_ThreadException", BindingFlags.NonPublic | BindingFlags.Static);
        var shown = new List<Form>();
        string detail = null;

        Ui.Run(() =>
        {
            // Closes each dialog once it is up, as a user would.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            // Every 50 ms, records and closes each newly visible form, keeping the
            // FatalExceptionForm's text before closing.
            timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !shown.Contains(f)).ToList())
                {
                    shown.Add(form);
                    if (form is FatalExceptionForm fatal) detail = fatal.DetailMessage;
                    form.Close();
                }
            };
            timer.Start();

            handler.Invoke(null, new object[] { null, new ThreadExceptionEventArgs(new NotImplementedException()) });
            // By the time the call returns, one dialog has been seen, and it is not a
            // FatalExceptionForm.
            Assert.Single(shown);
            Assert.IsNotType<FatalExceptionForm>(shown[0]);

            Exception thrown;
            // Thrown and caught so the exception carries a stack trace naming this test method,
            // checked at the end.
            try { throw new InvalidOperationException("broken state"); }
            catch (Exception e) { thrown = e; }
            handler.Invoke(null, new object[] { null, new ThreadExceptionEventArgs(thrown) });
            timer.Stop();
        });

        // The second dialog, for the other exception, is the full error form with message and
        // stack trace.
        Assert.Equal(2, shown.Count);
        Assert.IsType<FatalExceptionForm>(shown[1]);
        Assert.Contains("broken state", detail);
        Assert.Contains("StackTrace:", detail);
        Assert.Contains(nameof(ErrorDialog_ShowsTheException_NotImplementedOnlyWarns), detail);
    }
}
