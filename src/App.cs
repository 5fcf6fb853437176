/*
 * Picks one of four start-up modes from the command line: a tray menu window, a login window, a
 * one-shot web login that saves an API key and relaunches this executable, or the default main
 * window that opens a URL. Each mode constructs its own App and returns, so only one branch runs
 * per process. The rest of the code supports error reporting. ErrorBufferStore keeps ErrorEvent
 * records as one JSON object per line in a file, guarded by a lock. ErrorReporterConfig supplies
 * default settings, and ErrorSanitizer masks tokens, long hex strings, emails, phone numbers and
 * user folder names in text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RalbeDex
{
    /// <summary>
    /// Tiny WPF Application subclass — only exists so MainWindow first-show
    /// animation can use Application.Current.MainWindow as its "wait for"
    /// target. Callers must construct this instance early in Main and call
    /// Run(window) instead of creating a bare Application.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Show a topmost message box that stays visible even after the calling
        /// process ends. MessageBox.Show(WPF version) inherits the owner's
        /// Topmost=true; if owner is null the box defaults to non-topmost and
        /// gets buried when --login-web exits. Using a dedicated transparent,
        /// zero-size, always-topmost owner keeps the box visible for the user.
        /// </summary>
        private static void ShowTopmostMessage(string text, MessageBoxImage icon)
        {
            // The owner window is 1x1 pixel, fully transparent, placed far off screen and hidden
            // from the taskbar, so only its Topmost flag matters. The message box inherits that
            // flag through the owner.
            var owner = new Window {
                Width = 1, Height = 1,
                Left = -10000, Top = -10000,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Opacity = 0,
                Topmost = true,
            };
            // Show and Activate come before MessageBox.Show, because the owner must be a live
            // window for the box to take its Topmost state.
            try {
                owner.Show();
                owner.Activate();
                MessageBox.Show(owner, text, "DorneLia",
                    MessageBoxButton.OK, icon);
            } finally {
                // The owner is closed even if showing the box throws. A failure in Close itself is
                // swallowed so it cannot hide the original exception.
                try { owner.Close(); } catch {}
            }
        }

        /// <summary>
        /// WPF windows need a single-threaded apartment, so Main must keep this attribute.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Stays null when ExceptionReporter.Start throws or is never called. Each finally
            // block therefore disposes it with the null-conditional operator.
            ExceptionReporter reporter = null;
            // ── Tray menu process mode ──
            // Separate process so Win11 taskband doesn't gate its window.
            // Args: --tray-menu <x> <y> <running> <username> <hasBackup>
            if (args.Length >= 3 && args[0] == "--tray-menu")
            {
                // TryParse leaves a value at 0 when its argument is not a number, so a bad
                // coordinate puts the menu at 0 rather than failing.
                double x = 0, y = 0;
                double.TryParse(args[1], out x);
                double.TryParse(args[2], out y);
                // Optional trailing arguments default to false or an empty string. Only the exact
                // lowercase text "true" sets a flag.
                bool running = args.Length >= 4 && args[3] == "true";
                string username = args.Length >= 5 ? args[4] : "";
                bool hasBackup = args.Length >= 6 && args[5] == "true";
                // The temp folder is handed to TrayMenuWindow as its signal directory, so the
                // parent process has to look in the same place.
                string signalDir = Path.GetTempPath();
                bool isDark = false;
                // AppsUseLightTheme is 0 in dark mode. The default of 1 treats a missing value as
                // light. If the key is missing, GetValue returns null, the Equals call throws, and
                // the catch leaves isDark false.
                try { isDark = Microsoft.Win32.Registry.GetValue(
                    "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                    "AppsUseLightTheme", 1).Equals(0); } catch {}
                // Run blocks until the tray menu window closes. The early return then skips every
                // other mode.
                var app = new App();
                app.Run(new TrayMenuWindow(x, y, running, username, signalDir, isDark, hasBackup));
                return;
            }

            // ── ClawX login window mode ──
            if (args.Length >= 1 && args[0] == "--login")
            {
                bool isDark = false;
                try { isDark = Microsoft.Win32.Registry.GetValue(
                    "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                    "AppsUseLightTheme", 1).Equals(0); } catch {}
                var loginApp = new App();
                // A failure to start the reporter is ignored, so the login window still opens
                // without error reporting.
                try { reporter = RalbeDex.ExceptionReporter.Start(loginApp); } catch {}
                try {
                    // Run returns when LoginWindow closes. The finally block then disposes the
                    // reporter whether the window closed normally or threw.
                    loginApp.Run(new LoginWindow(isDark));
                } finally {
                    try { reporter?.Dispose(); } catch {}
                }
                return;
            }

            // ── Web login window mode (launched from tray menu) ──
            if (args.Length >= 1 && args[0] == "--login-web")
            {
                // Same theme detection as the other modes. On any failure the window falls back to
                // light.
                bool isDark = false;
                try { isDark = Microsoft.Win32.Registry.GetValue(
                    "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                    "AppsUseLightTheme", 1).Equals(0); } catch {}
                // ?callback= is consumed by the DorneLia web app: after login
                // the page redirects to http://127.0.0.1:19876/cb?api_key=…
                // which the web app itself reads. Loopback only — host never
                // opens this URL externally, and ClawX gateway token is NEVER
                // in this URL (it lives in C:\Users\X\.openclaw\openclaw.json
                // and is NEVER exposed to the renderer).
                string loginUrl = "https://www.dornelia.example/login?callback=http%3A%2F%2F127.0.0.1%3A19876%2Fcb";
                // No App is constructed in this mode, so Start receives null and the window is
                // shown modally with ShowDialog instead of Run.
                try { reporter = RalbeDex.ExceptionReporter.Start(null); } catch {}
                try {
                    var web = new LoginWindow.WebLoginWindow(isDark, loginUrl);
                    web.ShowDialog();
                    // Result is read only after ShowDialog returns. A null result, a result that
                    // is not Ok, or an empty key all skip saving and relaunching.
                    var r = web.Result;
                    // After OAuth callback, we already have the api_key.
                    // Write it to the config, then launch ClawX.
                    if (r != null && r.Ok && !string.IsNullOrEmpty(r.ApiKey))
                    {
                        string err;
                        // When saving fails, err carries the reason. The method then shows it and
                        // returns before the gateway restart and relaunch.
                        if (!LoginWindow.SaveApiKeyToConfig(r.ApiKey, r.Username, out err))
                        {
                            // The message says login succeeded but writing the config failed,
                            // followed by the error text.
                            ShowTopmostMessage("登录成功，但写入配置失败：" + err, MessageBoxImage.Exclamation);
                            return;
                        }
                        // Force gateway restart so new key is used.
                        LoginWindow.RestartGateway();
                        // The message says login succeeded, the config was updated and the service
                        // restarted.
                        ShowTopmostMessage(
                            "登录成功，配置已更新并重启服务。",
                            MessageBoxImage.Information);
                        // Launch ClawX
                        try
                        {
                            // This URL is passed to a new process. It becomes args[0] there and
                            // matches none of the mode flags, so that process takes the default
                            // main window branch.
                            string launchUrl = "http://127.0.0.1:8789/#token=YOUR_GATEWAY_TOKEN";
                            // Location is the path of the running executable, so the relaunch
                            // starts this same program.
                            var exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                            // The URL is wrapped in quotes so it arrives as a single argument.
                            // Errors during launch are swallowed after the success message has
                            // already been shown.
                            System.Diagnostics.Process.Start(exePath, "\"" + launchUrl + "\"");
                        }
                        catch { }
                    }
                } finally {
                    try { reporter?.Dispose(); } catch {}
                }
                return;
            }

            // With no arguments the default local URL is used. Otherwise the first argument is
            // taken as the URL unchanged.
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8789/#token=YOUR_GATEWAY_TOKEN";
            // The path resolves to LocalApplicationData\Programs\DorneLia\wv2data and is passed to
            // MainWindow as its wv2data folder.
            string wv2data = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "DorneLia", "wv2data");

            // Create App BEFORE MainWindow so Application.Current is set and
            // the first-show animation hook can find its MainWindow target.
            var mainApp = new App();
            // The reporter receives mainApp, which exists before Run starts, so it can attach to
            // that application instance.
            try { reporter = RalbeDex.ExceptionReporter.Start(mainApp); } catch {}
            try {
                mainApp.Run(new MainWindow(url, wv2data));
            } finally {
                try { reporter?.Dispose(); } catch {}
            }
        }
    }

    /// <summary>
    /// 本地错误缓存队列（JSON Lines）
    /// - 失败不丢弃
    /// - 重启后继续上报
    /// - 批次上报后再出队
    /// - 可控大小
    /// </summary>
    public class ErrorBufferStore
    {
        /// <summary>
        /// Every public method reads the whole file, changes the list in memory and writes it all
        /// back. The file is therefore the only state, and it outlives the process.
        /// </summary>
        private readonly string _filePath;
        private readonly int _maxLines;
        /// <summary>
        /// The lock covers only this instance. Methods ending in Unsafe expect the caller to
        /// already hold it.
        /// </summary>
        private readonly object _gate = new object();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public ErrorBufferStore(string filePath, int maxLines)
        {
            _filePath = filePath;
            // Capacity is clamped to at least 10. For example, maxLines 5 gives 10 and maxLines
            // 200 stays 200.
            _maxLines = Math.Max(10, maxLines);
        }

        /// <summary>
        /// A null event is ignored. Otherwise the event is added at the end, and if capacity is
        /// exceeded the oldest entries at the front are dropped.
        /// </summary>
        public void Append(ErrorEvent evt)
        {
            if (evt == null) return;

            lock (_gate)
            {
                List<ErrorEvent> all = ReadAllUnsafe();
                all.Add(evt);
                TrimKeepLatest(all);
                WriteAllUnsafe(all);
            }
        }

        /// <summary>
        /// Events are removed from the file before the caller sends them. If sending fails,
        /// RequeueFront is the way to put them back.
        /// </summary>
        public List<ErrorEvent> DrainBatch(int maxBatch)
        {
            lock (_gate)
            {
                List<ErrorEvent> all = ReadAllUnsafe();
                List<ErrorEvent> batch = new List<ErrorEvent>();

                // maxBatch is raised to at least 1 and capped by the stored count. With 3 stored
                // and maxBatch 10, count is 3. With an empty file, count is 0 and nothing is
                // written.
                int count = Math.Min(Math.Max(maxBatch, 1), all.Count);
                for (int i = 0; i < count; i++)
                    batch.Add(all[i]);

                if (count > 0)
                {
                    all.RemoveRange(0, count);
                    WriteAllUnsafe(all);
                }

                return batch;
            }
        }

        /// <summary>
        /// 上报失败时，把 batch 放回队首，防止事件丢失
        /// </summary>
        public void RequeueFront(List<ErrorEvent> events)
        {
            if (events == null || events.Count == 0) return;

            lock (_gate)
            {
                List<ErrorEvent> all = ReadAllUnsafe();
                List<ErrorEvent> merged = new List<ErrorEvent>();

                for (int i = 0; i < events.Count; i++)
                    merged.Add(events[i]);

                for (int i = 0; i < all.Count; i++)
                    merged.Add(all[i]);

                // Trimming here cuts from the end, not the front. With capacity 200, 195 stored
                // and 10 requeued, the 205 entries lose their last 5, and the requeued batch is
                // kept.
                TrimKeepMostImportant(merged);
                WriteAllUnsafe(merged);
            }
        }

        public int Count()
        {
            lock (_gate)
            {
                return ReadAllUnsafe().Count;
            }
        }

        /// <summary>
        /// If a line fails to parse or yields null, it is skipped and the other lines are still
        /// returned. If reading the file itself throws, the method returns an empty list and
        /// renames the file aside.
        /// </summary>
        private List<ErrorEvent> ReadAllUnsafe()
        {
            List<ErrorEvent> result = new List<ErrorEvent>();

            try
            {
                if (!File.Exists(_filePath))
                    return result;

                // UTF-8 matches the encoding WriteAllUnsafe uses, which writes without a byte
                // order mark.
                string[] lines = File.ReadAllLines(_filePath, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    try
                    {
                        ErrorEvent evt = _json.Deserialize<ErrorEvent>(line);
                        if (evt != null)
                            result.Add(evt);
                    }
                    catch
                    {
                        // 坏行直接忽略，避免单行损坏导致整个缓存不可用
                    }
                }
            }
            catch
            {
                // 文件读取异常时，返回空列表，避免阻塞主流程
                TryBackupCorruptBuffer();
            }

            return result;
        }

        /// <summary>
        /// The list is first written to a sibling .tmp file. The original is then deleted and the
        /// temp file moved into its place. Any exception is swallowed, so callers never see a write
        /// failure.
        /// </summary>
        private void WriteAllUnsafe(List<ErrorEvent> list)
        {
            try
            {
                string dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                {
                    // The folder is created on demand, so the first Append works even before the
                    // folder exists.
                    Directory.CreateDirectory(dir);
                }

                string tempPath = _filePath + ".tmp";

                using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        sw.WriteLine(_json.Serialize(list[i]));
                    }
                }

                // File.Move throws if the target exists, so the old file has to be deleted first.
                if (File.Exists(_filePath))
                    File.Delete(_filePath);

                File.Move(tempPath, _filePath);
            }
            catch
            {
                // 写缓存失败时静默忽略，避免影响主程序
            }
        }

        /// <summary>
        /// Drops from index 0, the oldest entries, until the count is back at capacity.
        /// </summary>
        private void TrimKeepLatest(List<ErrorEvent> list)
        {
            while (list.Count > _maxLines)
            {
                list.RemoveAt(0);
            }
        }

        /// <summary>
        /// 万一队列过大，重启回灌时优先保留“本次 batch + 更早历史”中最前部数据
        /// </summary>
        private void TrimKeepMostImportant(List<ErrorEvent> list)
        {
            while (list.Count > _maxLines)
            {
                list.RemoveAt(list.Count - 1);
            }
        }

        private void TryBackupCorruptBuffer()
        {
            try
            {
                if (!File.Exists(_filePath))
                    return;

                // A UTC timestamp to the second goes into the name, so each backup keeps its own
                // name and does not replace earlier ones.
                string backup = _filePath + ".corrupt." + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                File.Move(_filePath, backup);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// 单条错误事件
    /// </summary>
    public class ErrorEvent
    {
        public string event_id { get; set; }
        public string level { get; set; }        // ERROR / WARN / FATAL
        public string source { get; set; }       // DorneLia-exe / ClawX-exe / OpenClaw-nodejs
        public string type { get; set; }         // unhandled_exception / system_error / log_error
        public string message { get; set; }
        public string stack { get; set; }
        public Dictionary<string, string> context { get; set; }
        public string occurred_at { get; set; }  // ISO8601
    }

    /// <summary>
    /// 上报请求体
    /// </summary>
    public class ErrorReportPayload
    {
        public string app_version { get; set; }
        public string os_version { get; set; }
        public string arch { get; set; }
        public string device_id { get; set; }
        public string session_id { get; set; }
        public List<ErrorEvent> events { get; set; }
    }

    /// <summary>
    /// 运行配置
    /// </summary>
    public class ErrorReporterConfig
    {
        public bool Enabled;
        public int ScanIntervalSeconds;
        public int StartupDelaySeconds;
        public int MaxBufferLines;
        public int MaxBatchSize;
        public int DedupeSeconds;
        public int RequestTimeoutSeconds;
        public string Endpoint;
        public string LogGlob;

        /// <summary>
        /// These are built-in defaults: a 30-second scan, a 5-second start-up delay, 200 buffered
        /// lines, batches of 10, a 60-second dedupe window and a 10-second timeout.
        /// </summary>
        public static ErrorReporterConfig CreateDefault()
        {
            return new ErrorReporterConfig
            {
                Enabled = true,
                ScanIntervalSeconds = 30,     // 固定 30s
                StartupDelaySeconds = 5,
                MaxBufferLines = 200,
                MaxBatchSize = 10,
                DedupeSeconds = 60,
                RequestTimeoutSeconds = 10,
                Endpoint = "https://api.dornelia.example/v1/error-report",
                LogGlob =
@"C:\tmp\openclaw\openclaw-*.log"


            };
        }
    }

    /// <summary>
    /// 隐私脱敏
    /// </summary>
    public static class ErrorSanitizer
    {
        /// <summary>
        /// Matches runs of 32 to 64 hex characters that stand as whole words.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex HexLike =
            new System.Text.RegularExpressions.Regex(@"\b[a-fA-F0-9]{32,64}\b", System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly System.Text.RegularExpressions.Regex BearerToken =
            new System.Text.RegularExpressions.Regex(@"Bearer\s+[A-Za-z0-9\-\._~\+/=]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly System.Text.RegularExpressions.Regex Email =
            new System.Text.RegularExpressions.Regex(@"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches 11-digit numbers that start with 1 followed by a digit from 3 to 9.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Phone =
            new System.Text.RegularExpressions.Regex(@"\b1[3-9]\d{9}\b", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches the user's folder name after C:\Users\. Only that segment is masked and the rest
        /// of the path is kept.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex UserPath =
            new System.Text.RegularExpressions.Regex(@"C:\\Users\\[^\\/]+\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Null or empty input gives an empty string, never null.
        /// </summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            string s = text;
            // Bearer tokens are replaced before the hex pass. Otherwise a hex token would become
            // [REDACTED_HEX] and the "Bearer" prefix would be left behind.
            s = BearerToken.Replace(s, "[REDACTED_TOKEN]");
            s = HexLike.Replace(s, "[REDACTED_HEX]");
            s = Email.Replace(s, "***@***.***");
            s = Phone.Replace(s, "138****8888");
            s = UserPath.Replace(s, @"C:\Users\***\");
            // The 2000-character cap applies after redaction, so it counts the replacement text
            // rather than the original input.
            if (s.Length > 2000)
            {
                s = s.Substring(0, 2000);
            }
            return s;
        }
    }
}
