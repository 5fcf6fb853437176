/*
 * Collects unhandled exceptions and error lines from gateway log files into a persistent line
 * buffer, then uploads that buffer in batches to a configured HTTP endpoint. Exceptions are
 * appended to the buffer at once, on whatever thread raised them. A timer callback scans the logs
 * for new complete lines, turns matched lines into events, drops repeats and then flushes. A batch
 * that fails to upload goes back to the front of the buffer and waits for the next tick. Whatever
 * is still buffered at exit stays on disk for a later run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace RalbeDex
{
    /// <summary>
    /// 错误上报：未处理异常 + OpenClaw 日志扫描 → 本地缓存（ErrorBufferStore）→ 批量上报。
    /// 上报失败的批次放回队首，下次定时再试；崩溃时写入缓存，下次启动时发送。
    /// 不持有 WPF 类型的字段（Application 只在 Start 中使用）。
    /// </summary>
    public sealed class ExceptionReporter : IDisposable
    {
        private readonly ErrorReporterConfig _config;
        private readonly ErrorBufferStore _buffer;
        private readonly OpenClawLogRuleEngine _rules = new OpenClawLogRuleEngine();
        /// <summary>
        /// Byte offset up to which each log file has been consumed, with keys compared
        /// case-insensitively as Windows paths are; a file with no entry is read from offset 0.
        /// </summary>
        private readonly Dictionary<string, long> _offsets = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last accepted time per type|message key, read and written only by SeenRecently.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recent = new Dictionary<string, DateTime>();
        /// <summary>
        /// One random id per reporter instance, sent unchanged with every upload from it.
        /// </summary>
        private readonly string _sessionId = Guid.NewGuid().ToString("D");
        /// <summary>
        /// Taken with TryEnter in OnTick, so a tick that starts while another is still running
        /// returns at once instead of queueing.
        /// </summary>
        private readonly object _tickGate = new object();
        private Timer _timer;
        private Action _unhookApp;

        public static ExceptionReporter Start(Application app)
        {
            var config = ErrorReporterConfig.CreateDefault();
            string bufferPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "DorneLia", "error-buffer.jsonl");
            var reporter = new ExceptionReporter(config, new ErrorBufferStore(bufferPath, config.MaxBufferLines));
            // Dispatcher exceptions are hooked only when an app is given and reporting is enabled;
            // the handler records the exception but leaves e.Handled unset, so normal WPF crash
            // handling still follows.
            if (app != null && config.Enabled)
            {
                DispatcherUnhandledExceptionEventHandler handler = (s, e) => reporter.Record(e.Exception, "ERROR");
                app.DispatcherUnhandledException += handler;
                // The closure removes the same handler instance, so Dispose can unhook without the
                // reporter holding the Application in a field.
                reporter._unhookApp = () => app.DispatcherUnhandledException -= handler;
            }
            return reporter;
        }

        internal ExceptionReporter(ErrorReporterConfig config, ErrorBufferStore buffer)
        {
            _config = config;
            _buffer = buffer;
            // When disabled, no offsets, global handlers or timer are set up; Dispose still runs
            // cleanly, since removing a handler that was never added does nothing.
            if (!config.Enabled) return;

            // 启动时已存在的日志只读新增部分
            foreach (string file in MatchLogFiles())
            {
                // Seeding each offset with the current length means text already in a log at
                // startup is never reported; a file whose length cannot be read stays at offset 0.
                try { _offsets[file] = new FileInfo(file).Length; } catch { }
            }
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            // The due time is clamped to at least 0 s and the period to at least 1 s, so an
            // interval of 0 in config becomes a scan every second.
            _timer = new Timer(OnTick, null,
                TimeSpan.FromSeconds(Math.Max(0, config.StartupDelaySeconds)),
                TimeSpan.FromSeconds(Math.Max(1, config.ScanIntervalSeconds)));
        }

        public void Dispose()
        {
            // Disposing the timer stops new ticks, but a tick already in progress can still finish
            // its scan and upload.
            try { if (_timer != null) _timer.Dispose(); } catch { }
            _timer = null;
            AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            try { if (_unhookApp != null) _unhookApp(); } catch { }
            _unhookApp = null;
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may be something other than an Exception; in that case the cast
            // yields null and Record ignores it.
            Record(e.ExceptionObject as Exception, "FATAL");
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Record(e.Exception, "ERROR");
        }

        private void Record(Exception ex, string level)
        {
            if (ex == null) return;
            // This only appends to the buffer; the upload happens on a later tick or, after a
            // crash, from the buffer file in a later run. Both the message and the full ToString
            // text (type, message, stack, inner exceptions) go through ErrorSanitizer first.
            _buffer.Append(new ErrorEvent
            {
                event_id = Guid.NewGuid().ToString("D"),
                level = level,
                source = "DorneLia-exe",
                type = "unhandled_exception",
                message = ErrorSanitizer.Sanitize(ex.Message),
                stack = ErrorSanitizer.Sanitize(ex.ToString()),
                context = new Dictionary<string, string> { { "exception_type", ex.GetType().FullName } },
                occurred_at = DateTime.UtcNow.ToString("o")
            });
        }

        private void OnTick(object state)
        {
            if (!Monitor.TryEnter(_tickGate)) return;
            try
            {
                // Any exception from scanning or uploading is swallowed so the timer keeps firing;
                // a throw inside ScanLogs skips Flush for that tick.
                ScanLogs();
                Flush();
            }
            catch { }
            finally { Monitor.Exit(_tickGate); }
        }

        private string[] MatchLogFiles()
        {
            try
            {
                // LogGlob is split into a directory and a file-name pattern, so wildcards work
                // only in the last segment; for example, C:\logs\app-*.log lists the matching
                // files in C:\logs. A missing directory or any error gives an empty list.
                string dir = Path.GetDirectoryName(_config.LogGlob);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new string[0];
                return Directory.GetFiles(dir, Path.GetFileName(_config.LogGlob));
            }
            catch { return new string[0]; }
        }

        private void ScanLogs()
        {
            foreach (string file in MatchLogFiles())
            {
                long offset;
                // A log file that first appears after startup has no entry, so offset stays 0 and
                // the whole file is read.
                _offsets.TryGetValue(file, out offset);
                byte[] added;
                // FileShare.ReadWrite | Delete lets the writing process keep appending to,
                // rotating or deleting the file while it is read here.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length < offset) offset = 0; // 日志被轮转或截断，从头读
                    if (fs.Length <= offset) continue;
                    fs.Seek(offset, SeekOrigin.Begin);
                    added = new byte[fs.Length - offset];
                    // Read may return fewer bytes than asked for, so the loop repeats until the
                    // buffer is full or the stream ends.
                    int read = 0, n;
                    while (read < added.Length && (n = fs.Read(added, read, added.Length - read)) > 0) read += n;
                }
                // 只处理完整的行，未写完的行留到下次
                int end = Array.LastIndexOf(added, (byte)'\n');
                // New bytes that contain no newline consume nothing, and the stored offset stays
                // where it was.
                if (end < 0) continue;
                // The offset only moves past the last newline. For example, offset 100 plus 50 new
                // bytes whose last '\n' is at index 39 becomes 140, and the 10 trailing bytes are
                // read again on the next tick. Cutting at a newline also keeps multi-byte UTF-8
                // characters whole.
                _offsets[file] = offset + end + 1;
                foreach (string line in Encoding.UTF8.GetString(added, 0, end + 1).Split('\n'))
                {
                    // TrimEnd('\r') handles CRLF logs; the event time is the scan time, not a time
                    // parsed from the line.
                    ErrorEvent evt = _rules.MatchLine(line.TrimEnd('\r'), DateTime.UtcNow);
                    if (evt != null && !SeenRecently(evt)) _buffer.Append(evt);
                }
            }
        }

        private bool SeenRecently(ErrorEvent evt)
        {
            DateTime now = DateTime.UtcNow, seen;
            // Repeats are judged by type and sanitized message alone. With DedupeSeconds 60, a
            // line seen at 0 s is kept, at 30 s dropped and at 61 s kept again, because a dropped
            // repeat does not refresh the stored time.
            string key = evt.type + "|" + evt.message;
            if (_recent.TryGetValue(key, out seen) && (now - seen).TotalSeconds < _config.DedupeSeconds) return true;
            _recent[key] = now;
            return false;
        }

        private void Flush()
        {
            // Sends batches of at most MaxBatchSize until the buffer is empty, and the empty-batch
            // check ends the loop if Count and DrainBatch disagree. On failure the batch is put
            // back in front and the rest waits for the next tick.
            while (_buffer.Count() > 0)
            {
                List<ErrorEvent> batch = _buffer.DrainBatch(_config.MaxBatchSize);
                if (batch.Count == 0) return;
                if (!Send(batch))
                {
                    _buffer.RequeueFront(batch);
                    return;
                }
            }
        }

        private bool Send(List<ErrorEvent> batch)
        {
            try
            {
                var payload = new ErrorReportPayload
                {
                    app_version = typeof(ExceptionReporter).Assembly.GetName().Version.ToString(),
                    os_version = Environment.OSVersion.VersionString,
                    arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                    device_id = DeviceId(),
                    session_id = _sessionId,
                    events = batch
                };
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
                var req = (HttpWebRequest)WebRequest.Create(_config.Endpoint);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // Both timeouts are in milliseconds, so for example 5 s becomes 5000.
                req.Timeout = req.ReadWriteTimeout = _config.RequestTimeoutSeconds * 1000;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                // Only a status below 300 counts as delivered; GetResponse throws WebException for
                // 4xx and 5xx, and the catch turns that into false, so Flush requeues the batch.
                using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode < 300;
            }
            catch { return false; }
        }

        private static string DeviceId()
        {
            using (var sha = SHA256.Create())
            {
                // Hashing machine and user name gives an id that stays the same for one account on
                // one machine without sending either name; the first 16 of the 32 hash bytes
                // become 32 lowercase hex characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
