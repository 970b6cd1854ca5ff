/*
 * xUnit tests drive the tray launcher end to end. Each test gets a fresh temporary ALRITO_HOME,
 * starts a TrayContext or Program.Main on one shared STA thread, and clicks tray menu items by
 * their text through reflection. It then polls panel.log until the expected lines appear. A timer
 * closes every open form every 300 ms, so tests assert on the titles of modal forms instead of
 * waiting for a user; Sta queues the work, Join waits for it and rethrows its failure, and Tray
 * lets the test thread act while Application.Run is blocked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Tests share environment variables, NodeRunner.Extra, the files beside this assembly and the
// stand-in panel's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrito {

    public class LauncherTests : IDisposable {

        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Climbs four directories from the assembly folder and then enters stubs; it is resolved
        /// once for the whole run.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Here, "..", "..", "..", "..", "stubs"));
        static readonly string Node = Path.Combine(Stubs, "node", "node.exe");
        static readonly string Main = Path.Combine(Stubs, "app", "src", "main.js");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory, which
        /// Dispose deletes recursively.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "alrito-test-" + Guid.NewGuid().ToString("N"));
        readonly List<string> dialogs = new List<string>();
        /// <summary>
        /// Written on the UI thread by Sta and read by Join; it is never reset, so once set, every
        /// later Join on the same instance throws.
        /// </summary>
        Exception error;

        public LauncherTests() {
            Environment.SetEnvironmentVariable("ALRITO_HOME", home);
            Directory.CreateDirectory(home);
            // Extra is static and outlives a test instance, so it is emptied before each test.
            NodeRunner.Extra = "";
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("ALRITO_HOME", null);
            Directory.Delete(home, true);
        }

        // Mono posts a context's quit to the first UI thread of the process, so every message loop
        // runs on this one STA thread.
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        /// <summary>
        /// Starts the single consumer thread, which runs the queued actions one at a time in order;
        /// as a background thread it does not keep the test process alive.
        /// </summary>
        static LauncherTests() {
            Thread t = new Thread(() => {
                foreach (Action a in Work.GetConsumingEnumerable()) {
                    a();
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        // Runs body on the UI thread, whose message loop closes every form and counts the dialogs.
        ManualResetEventSlim Sta(Action body) {
            ManualResetEventSlim done = new ManualResetEventSlim();
            Work.Add(() => {
                // The timer is created on the UI thread, so its Tick is raised by whatever message
                // loop body runs, including one inside ShowDialog.
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 300 };
                closer.Tick += (s, e) => {
                    // ToList takes a copy because Close removes forms from OpenForms during the
                    // loop.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) {
                        // Mono shows balloon tips as forms too; only modal ones are dialogs.
                        if (f.Modal) {
                            dialogs.Add(f.Text);
                        }
                        // Closing a modal form ends its ShowDialog call, so body can go on.
                        f.Close();
                    }
                };
                closer.Start();
                try {
                    body();
                } catch (Exception e) {
                    // Catching here keeps the consumer thread alive for later tests; Join reports
                    // the exception instead.
                    error = e;
                }
                closer.Dispose();
                // Set only after the timer is disposed, and whether or not body threw.
                done.Set();
            });
            return done;
        }

        void Join(ManualResetEventSlim done) {
            Assert.True(done.Wait(30 * 1000), "the message loop did not end");
            if (error != null) {
                // The UI-thread exception becomes the inner exception, which keeps its stack
                // trace.
                throw new Exception("on the UI thread", error);
            }
        }

        // Starts a TrayContext as Main does, runs `during` from the test thread, then waits for
        // Application.Run to return.
        TrayContext Tray(string node, string main, Action<TrayContext> during) {
            // Assigned on the UI thread. The made event tells the test thread that the context
            // exists before Application.Run blocks, so during can use it.
            TrayContext ctx = null;
            ManualResetEventSlim made = new ManualResetEventSlim();
            ManualResetEventSlim t = Sta(() => {
                ctx = new TrayContext(Stubs, node, main);
                made.Set();
                Application.Run(ctx);
            });
            Assert.True(made.Wait(30 * 1000));
            during(ctx);
            // Returns only once Application.Run ends, either through a click made in during or
            // through the panel stopping by itself.
            Join(t);
            return ctx;
        }

        static void Click(TrayContext ctx, string text) {
            // Reads the private icon and ui fields. The click is marshalled onto the ui control's
            // thread, and First throws if no menu item has that text.
            NotifyIcon icon = Field<NotifyIcon>(ctx, "icon");
            Field<Control>(ctx, "ui").Invoke((MethodInvoker) (() => icon.ContextMenuStrip.Items
                .Cast<ToolStripItem>().First(i => i.Text == text).PerformClick()));
        }

        static T Field<T>(object o, string name) {
            return (T) o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static int RunMain(params string[] args) {
            // The string array is wrapped as the single element of the argument array, so Invoke
            // passes it as one parameter rather than spreading it.
            return (int) typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args });
        }

        static void Sh(string file, string args) {
            // With UseShellExecute off, the file is looked up on PATH and run directly; the call
            // blocks until the process exits.
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) {
                p.WaitForExit();
            }
        }

        // Lays the stand-ins beside this assembly, where Main looks; cp keeps the run bit.
        static void Lay() {
            Sh("cp", "-r " + Path.Combine(Stubs, "node") + " " + Path.Combine(Stubs, "app") + " " + Here);
        }

        // Waits until panel.log holds text and returns the whole log.
        string Log(string text) {
            // Polls at most 100 times at 100 ms, about 10 seconds, and rereads the whole file each
            // time.
            string all = "";
            for (int i = 0; i < 100 && !all.Contains(text); i++) {
                Thread.Sleep(100);
                // FileShare.ReadWrite lets the file be read while the panel process still holds it
                // open for writing.
                using (StreamReader r = new StreamReader(new FileStream(Path.Combine(home, "panel.log"),
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    all = r.ReadToEnd();
                }
            }
            Assert.Contains(text, all);
            return all;
        }

        string Script(string js) {
            // The script is written inside home, so Dispose removes it with the rest of the test's
            // files.
            string path = Path.Combine(home, Guid.NewGuid().ToString("N") + ".js");
            File.WriteAllText(path, js);
            return path;
        }

        [Fact]
        public void Job1_MainRefusesBrokenInstall() {
            // Removes the copies that Lay made, so Main finds no install and must return 1 after
            // showing one dialog.
            Sh("rm", "-rf " + Path.Combine(Here, "node") + " " + Path.Combine(Here, "app"));
            int code = 0;
            Join(Sta(() => code = RunMain()));
            Assert.Equal(1, code);
            Assert.Equal(new[] { Program.Title }, dialogs);
        }

        [Fact]
        public void Job2_PanelOutputGoesToLogLineByLine() {
            // This earlier line must be gone afterwards, so a launch starts panel.log fresh rather
            // than appending to it.
            File.WriteAllText(Path.Combine(home, "panel.log"), "earlier run\n");
            Tray(Node, Main, ctx => {
                Log("관제 화면 준비됨");
                Log("opening the panel screen");
                Click(ctx, "끝내기");
            });
            string all = Log("stopping");
            Assert.Contains("panel at http://127.0.0.1:", all);
            // The ready marker printed by the panel is not copied into the log.
            Assert.DoesNotContain("ALRITO_PANEL_READY", all);
            Assert.DoesNotContain("earlier run", all);
        }

        [Fact]
        public void Job3_LogPathPrefersAlritoHomeThenXdgThenProfile() {
            string xdg = Path.Combine(home, "xdg");
            string before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            try {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
                Assert.Equal(Path.Combine(home, "panel.log"), NodeRunner.LogPath());
                Assert.True(Directory.Exists(home));
                // Without ALRITO_HOME, the path falls back to XDG_CONFIG_HOME/alrito, and that
                // folder is created.
                Environment.SetEnvironmentVariable("ALRITO_HOME", null);
                Assert.Equal(Path.Combine(xdg, "alrito", "panel.log"), NodeRunner.LogPath());
                Assert.True(Directory.Exists(Path.Combine(xdg, "alrito")));
                // Without either variable, the path falls back to .config/alrito under the user
                // profile.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".config", "alrito", "panel.log"), NodeRunner.LogPath());
            } finally {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
            }
        }

        [Fact]
        public void Job4_OpenPanelAsksRunningPanelToShow() {
            Tray(Node, Main, ctx => {
                Log("panel at");
                Click(ctx, "관제 화면 열기");
                Log("show screen, flags: (none)");
                Click(ctx, "끝내기");
            });
        }

        [Fact]
        public void Job5_ShowLogStartsNotepadOrSaysWhyNot() {
            string bin = Path.Combine(home, "bin");
            string got = Path.Combine(home, "notepad-got");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "notepad.exe"), "#!/bin/sh\necho \"$@\" > " + got + "\n");
            Sh("chmod", "+x " + Path.Combine(bin, "notepad.exe"));
            string path = Environment.GetEnvironmentVariable("PATH");
            try {
                Tray(Node, Main, ctx => {
                    Log("panel at");
                    // Putting bin first on PATH makes the notepad.exe script the one that runs;
                    // the script writes its arguments into got.
                    Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                    Click(ctx, "기록 보기");
                    // Waits up to about 5 seconds for the script to run.
                    for (int i = 0; i < 50 && !File.Exists(got); i++) {
                        Thread.Sleep(100);
                    }
                    // home holds no notepad.exe, so this second click cannot start it and must
                    // show exactly one dialog.
                    Environment.SetEnvironmentVariable("PATH", home);
                    Click(ctx, "기록 보기");
                    Click(ctx, "끝내기");
                });
            } finally {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // The log path is the script's only argument, and echo adds the trailing newline.
            Assert.Equal(Path.Combine(home, "panel.log") + "\n", File.ReadAllText(got));
            Assert.Equal(new[] { Program.Title }, dialogs);
        }

        [Fact]
        public void Job6_QuitEndsPanelThroughStdin() {
            TrayContext ctx = Tray(Node, Main, c => {
                Log("panel at");
                Click(c, "끝내기");
            });
            // Quitting from the menu closes the panel's stdin; the panel stops and the context's
            // exit code is 0.
            Assert.Equal(0, ctx.ExitCode);
            Log("stdin ended, stopping");
        }

        [Fact]
        public void Job7_SecondLaunchAsksRunningPanelToShow() {
            Lay();
            Tray(Node, Main, ctx => {
                Log("panel at");
                // Holding the named mutex makes RunMain act as a second launch: it returns 0 and
                // asks the running panel to show its screen.
                using (new Mutex(true, Program.MutexName)) {
                    Assert.Equal(0, RunMain());
                }
                Log("show screen, flags: (none)");
                Click(ctx, "끝내기");
            });
        }

        [Fact]
        public void Job8_NoOpenReachesBackgroundRunAndOpenCall() {
            Lay();
            using (new Mutex(true, Program.MutexName)) {
                // The later tray's panel logs flags: --no-open, so the flag given here carries
                // over to the next start within the same test.
                Assert.Equal(0, RunMain("--no-open"));
            }
            Tray(Node, Main, ctx => {
                Log("flags: --no-open");
                Click(ctx, "관제 화면 열기");
                Log("show screen, flags: --no-open");
                Click(ctx, "끝내기");
            });
            // With --no-open, the panel never logs that it is opening its screen by itself.
            Assert.DoesNotContain("opening the panel screen", Log("stopping"));
        }

        [Fact]
        public void Job9_PanelStoppingByItselfWarnsOnlyOnFailure() {
            // When the panel exits by itself, its code becomes ExitCode; a nonzero code shows one
            // dialog, while 0 shows none.
            Assert.Equal(3, Tray(Node, Script("process.exit(3)"), ctx => { }).ExitCode);
            Assert.Equal(new[] { Program.Title }, dialogs);
            dialogs.Clear();
            Assert.Equal(0, Tray(Node, Script("process.exit(0)"), ctx => { }).ExitCode);
            Assert.Empty(dialogs);
        }

        [Fact]
        public void Job10_UnstartablePanelExitsWithOne() {
            // main.js has no run bit, so it can't be started as the runtime.
            Assert.Equal(1, Tray(Main, Main, ctx => { }).ExitCode);
            // An unstartable runtime gives ExitCode 1 and one dialog titled Program.Title.
            Assert.Equal(new[] { Program.Title }, dialogs);
        }
    }
}
