/*
 * Runs a bundled Node.js panel script behind a Windows tray icon, with one tray per session
 * enforced by a named mutex. Main first checks that node.exe and app/src/main.js exist under the
 * executable's folder. A later launch that finds the mutex taken runs the script with "panel" to
 * reach the running instance, then exits. The first launch builds a TrayContext, which starts the
 * script as a hidden child, copies its output into panel.log and watches for a ready line. The
 * child's exit, handled on the UI thread, sets the exit code and ends the message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Alrito {

    static class Program {

        /// <summary>
        /// Name of the mutex that marks the running tray; a later Main that cannot take it calls
        /// OpenExisting instead of starting a second tray.
        /// </summary>
        public const string MutexName = "alrito-panel-tray";
        public const string Title = "alrito 카톡 관제";

        [STAThread]
        static int Main(string[] args) {
            // Paths resolve from the executable's folder rather than the current directory, so a
            // shortcut started elsewhere still finds node\node.exe and app\src\main.js.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string node = Path.Combine(root, "node", "node.exe");
            string main = Path.Combine(root, "app", "src", "main.js");

            if (!File.Exists(node) || !File.Exists(main)) {
                MessageBox.Show(
                    "alrito 파일 일부가 없습니다. alrito 을 다시 설치하세요.\n\n찾은 곳: " + root,
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // An argument equal to --no-open, at any position, makes every later script launch end
            // with " --no-open", for example "<root>\app\src\main.js" panel --no-open.
            if (Array.IndexOf(args, "--no-open") >= 0) {
                NodeRunner.Extra = " --no-open";
            }

            bool first;
            // With initiallyOwned true, first is true only if this call created the mutex, so only
            // the first instance in the session builds a tray.
            using (Mutex mutex = new Mutex(true, MutexName, out first)) {
                if (!first) {
                    // 이미 관제 화면이 열려 있다 → 이미 있는 창을 앞세운다.
                    NodeRunner.OpenExisting(root, node, main);
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                TrayContext ctx = new TrayContext(root, node, main);
                Application.Run(ctx);
                // Keeps the mutex referenced until the message loop ends, so the name stays held
                // while the tray is up.
                GC.KeepAlive(mutex);
                return ctx.ExitCode;
            }
        }
    }

    // node 프로세스를 띄우는 곳.
    static class NodeRunner {

        public static string Extra = "";

        /// <summary>
        /// Wraps the value in double quotes so a path with spaces stays one command-line argument.
        /// </summary>
        public static string Quote(string value) {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// UseShellExecute false is required for the stream redirection that Start adds and for
        /// CreateNoWindow to apply, so node runs without a console window.
        /// </summary>
        public static ProcessStartInfo StartInfo(string root, string node, string args) {
            return new ProcessStartInfo(node, args) {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        public static void OpenExisting(string root, string node, string main) {
            try {
                ProcessStartInfo info = StartInfo(
                    root, node, Quote(main) + " panel" + Extra);
                using (Process p = Process.Start(info)) {
                    // Waits at most 15 seconds; on timeout the process keeps running and only its
                    // handle is released.
                    p.WaitForExit(15 * 1000);
                }
            } catch (Exception e) {
                MessageBox.Show("관제 화면을 열지 못했습니다.\n\n" + e.Message,
                    Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static string LogPath() {
            string dir = Environment.GetEnvironmentVariable(
                "ALRITO_HOME");
            // ALRITO_HOME wins; otherwise XDG_CONFIG_HOME/alrito, falling back to the user
            // profile's .config/alrito. The directory is created if absent.
            if (string.IsNullOrEmpty(dir)) {
                string cfg = Environment.GetEnvironmentVariable(
                    "XDG_CONFIG_HOME");
                string baseDir = string.IsNullOrEmpty(cfg)
                    ? Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.UserProfile),
                        ".config")
                    : cfg;
                dir = Path.Combine(baseDir, "alrito");
            }
            // CreateDirectory does nothing if the folder already exists; if it throws, the
            // exception reaches the TrayContext constructor.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "panel.log");
        }
    }

    // 알림 영역 아이콘 하나, 앱 컨텍스트가 메시지 루프를 맡는다.
    sealed class TrayContext : ApplicationContext {

        /// <summary>
        /// How long Quit waits after closing the child's stdin before killing it: 75 × 1000 =
        /// 75,000 ms.
        /// </summary>
        private const int QuitWaitMs = 75 * 1000;

        private readonly string root;
        private readonly string node;
        private readonly string main;
        private readonly NotifyIcon icon;
        /// <summary>
        /// Hidden control created on the UI thread only for its window handle; events raised on
        /// other threads use its BeginInvoke to run code back on that thread.
        /// </summary>
        private readonly Control ui;
        private readonly string logPath;

        /// <summary>
        /// Guards log, which the output and error reader threads write to while Finish may dispose
        /// it on the UI thread.
        /// </summary>
        private readonly object logLock = new object();
        private StreamWriter log;
        private Process child;
        /// <summary>
        /// Volatile because the stdout reader thread sets it and OnChildExited reads it on the UI
        /// thread.
        /// </summary>
        private volatile bool ready;
        private bool quitting;
        private bool finished;

        public int ExitCode;

        public TrayContext(string root, string node, string main) {
            this.root = root;
            this.node = node;
            this.main = main;

            ui = new Control();
            ui.CreateControl();

            logPath = NodeRunner.LogPath();
            // FileMode.Create empties the previous run's log; FileShare.ReadWrite lets Notepad
            // open it while writing continues; UTF8Encoding(false) writes no byte order mark.
            log = new StreamWriter(new FileStream(
                logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                new UTF8Encoding(false));
            // Each line reaches the disk at once, so ShowLog shows current output.
            log.AutoFlush = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem open = new ToolStripMenuItem(
                "관제 화면 열기", null,
                (sender, e) => OpenPanel());
            open.Font = new Font(open.Font, FontStyle.Bold);
            menu.Items.Add(open);
            menu.Items.Add("기록 보기", null,
                (sender, e) => ShowLog());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("끝내기", null,
                (sender, e) => Quit());

            icon = new NotifyIcon();
            icon.Icon = LoadIcon();
            icon.Text = Program.Title;
            icon.ContextMenuStrip = menu;
            icon.MouseClick += (sender, e) => {
                if (e.Button == MouseButtons.Left) {
                    OpenPanel();
                }
            };
            icon.Visible = true;

            // Logging off or shutting down goes through the same Quit path as the menu item.
            Microsoft.Win32.SystemEvents.SessionEnding +=
                (sender, e) => Quit();

            // Start runs last because its handlers and its failure path use the icon, the log and
            // the ui control created above.
            Start();
        }

        private static Icon LoadIcon() {
            try {
                Icon own = Icon.ExtractAssociatedIcon(
                    Application.ExecutablePath);
                if (own != null) {
                    return own;
                }
            } catch {
            }
            return SystemIcons.Application;
        }

        private void Write(string line) {
            lock (logLock) {
                // log is null after Finish, so lines that arrive late are dropped.
                if (log != null) {
                    log.WriteLine(line);
                }
            }
        }

        private void Start() {
            ProcessStartInfo info = NodeRunner.StartInfo(
                root, node,
                NodeRunner.Quote(main) + " panel --quit-on-stdin-end"
                    + NodeRunner.Extra);
            // Stdin is redirected so Quit can close it; stdout and stderr are read as UTF-8 lines.
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;

            child = new Process();
            child.StartInfo = info;
            child.EnableRaisingEvents = true;
            child.OutputDataReceived += (sender, e) => {
                if (e.Data == null) {
                    return;
                }
                // The exact line ALRITO_PANEL_READY is a marker and is not logged; the ready flag
                // lets OnChildExited tell a quiet early exit from one that happens after the panel
                // came up.
                if (e.Data == "ALRITO_PANEL_READY") {
                    ready = true;
                } else {
                    Write(e.Data);
                }
            };
            child.ErrorDataReceived += (sender, e) => {
                if (e.Data != null) {
                    Write(e.Data);
                }
            };
            // Exited is raised off the UI thread, so the handler is posted to ui, where the icon
            // and the message loop live.
            child.Exited += (sender, e) =>
                ui.BeginInvoke((MethodInvoker) OnChildExited);

            try {
                child.Start();
            } catch (Exception e) {
                icon.Visible = false;
                MessageBox.Show("관제 화면을 시작하지 못했습니다.\n\n" + e.Message,
                    Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitCode = 1;
                // The constructor is still running here, so the exit is posted: it runs once
                // Application.Run has attached to the context, which then returns with ExitCode 1.
                ui.BeginInvoke((MethodInvoker) ExitThreadCore);
                return;
            }
            // Asynchronous line reading starts only after a successful Start; the handlers above
            // then run on reader threads.
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();

            icon.ShowBalloonTip(6000, Program.Title,
                "알림 영역(시계 옆)에서 실행 중입니다. 아이콘을 누르면 관제 화면이 열리고, 오른쪽 단추로 끝낼 수 있습니다.",
                ToolTipIcon.Info);
        }

        private void OpenPanel() {
            Process c = child;
            if (c == null || c.HasExited) {
                return;
            }
            // 기다리는 호출이므로 창을 멈추지 않게 따로 띄운다.
            ThreadPool.QueueUserWorkItem(delegate {
                NodeRunner.OpenExisting(root, node, main);
            });
        }

        private void ShowLog() {
            try {
                Process.Start("notepad.exe", NodeRunner.Quote(logPath));
            } catch (Exception e) {
                MessageBox.Show("기록을 열지 못했습니다.\n\n" + logPath
                    + "\n" + e.Message, Program.Title);
            }
        }

        private void Quit() {
            // A second call, for example the menu item followed by session end, is ignored.
            if (quitting) {
                return;
            }
            quitting = true;
            icon.Text = Program.Title + " (끝내는 중)";

            Process c = child;
            // With no running child there is nothing to wait for, so the loop ends at once with
            // code 0.
            if (c == null || c.HasExited) {
                Finish(0);
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    // Closing stdin is the shutdown request; the child's exit then reaches
                    // OnChildExited, which sees quitting and finishes with the child's exit code.
                    c.StandardInput.Close();
                    if (!c.WaitForExit(QuitWaitMs)) {
                        Write("[실행기] 제때 끝나지 않아 강제로 끝냈습니다.");
                        c.Kill();
                    }
                } catch (Exception e) {
                    Write("[실행기] 끝내기 오류: " + e.Message);
                }
            });
        }

        private void OnChildExited() {
            int code = 0;
            try {
                // WaitForExit with no timeout lets the redirected output finish draining before
                // ExitCode is read; any failure here is reported as code -1.
                child.WaitForExit();
                code = child.ExitCode;
            } catch {
                code = -1;
            }
            // Not quitting, never ready, code 0: ends quietly with 0. Not quitting, code 3: shows
            // a warning box, then exits with 3. Quitting, or ready with code 0: ends with the
            // child's code and shows no message.
            if (!quitting && !ready && code == 0) {
                Finish(0);
            } else if (!quitting && code != 0) {
                // 실행이 비정상적으로 멈췄다 → 알린다.
                icon.Visible = false;
                MessageBox.Show(
                    "관제 화면이 멈췄습니다(종료 코드 " + code + ").\n\n기록: "
                    + logPath + "\n\n바로가기로 다시 열 수 있습니다.",
                    Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Finish(code);
            } else {
                Finish(code);
            }
        }

        /// <summary>
        /// Runs once: it hides and disposes the icon and closes the log under the lock.
        /// ExitThreadCore then ends Application.Run, and Main returns ExitCode.
        /// </summary>
        private void Finish(int code) {
            if (finished) {
                return;
            }
            finished = true;
            ExitCode = code;
            icon.Visible = false;
            icon.Dispose();
            lock (logLock) {
                if (log != null) {
                    log.Dispose();
                    log = null;
                }
            }
            ExitThreadCore();
        }
    }
}
