/*
 * Integration tests that run a real reporter against a temp log file and a local HttpListener that
 * receives its uploads. Each test changes the log and waits for the timer to upload. It then
 * either answers 200 and inspects the JSON payload, or answers 500 and checks the buffer. The 1 s
 * interval and zero startup delay keep each wait short.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using RalbeDex;
using Xunit;

namespace DorneLia.Tests
{
    public class ExceptionReporterTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dornelia-reporter-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener _listener = new HttpListener();
        private readonly ErrorReporterConfig _config;
        private readonly ErrorBufferStore _buffer;
        private readonly string _log;

        public ExceptionReporterTests()
        {
            Directory.CreateDirectory(_dir);
            // Binding a TcpListener to port 0 lets the OS pick a free port, which is then released
            // and taken by the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string endpoint = "http://127.0.0.1:" + port + "/v1/error-report/";
            _listener.Prefixes.Add(endpoint);
            _listener.Start();
            _log = Path.Combine(_dir, "openclaw-2026-12-01.log");
            // 启动前已有的内容不上报
            File.WriteAllText(_log, "2026-12-01T09:00:00Z config invalid: old line\n");
            // With no startup delay the first tick runs right away, and a 60 s dedupe window
            // covers the whole test.
            _config = new ErrorReporterConfig
            {
                Enabled = true, ScanIntervalSeconds = 1, StartupDelaySeconds = 0, MaxBufferLines = 50,
                MaxBatchSize = 10, DedupeSeconds = 60, RequestTimeoutSeconds = 5,
                Endpoint = endpoint, LogGlob = Path.Combine(_dir, "openclaw-*.log")
            };
            _buffer = new ErrorBufferStore(Path.Combine(_dir, "error-buffer.jsonl"), 50);
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
            try { Directory.Delete(_dir, true); } catch { }
        }

        private HttpListenerContext NextRequest()
        {
            var task = _listener.GetContextAsync();
            // Fails the test if no upload arrives within 20 s.
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "no report arrived");
            return task.Result;
        }

        private ErrorReportPayload ReadPayload(HttpListenerContext ctx)
        {
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            // Answering 200 before deserializing lets the reporter count the batch as sent.
            Answer(ctx, 200);
            return new JavaScriptSerializer().Deserialize<ErrorReportPayload>(body);
        }

        private static void Answer(HttpListenerContext ctx, int status)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.Close();
        }

        [Fact]
        public void NewGatewayLogLineIsReportedOnce()
        {
            using (new ExceptionReporter(_config, _buffer))
            {
                string line = "2026-12-01T10:00:00Z listen EADDRINUSE: address already in use 127.0.0.1:8789\n";
                // The same line is appended twice; dedupe must collapse it into one event, and the
                // leading timestamp must be gone from the message.
                File.AppendAllText(_log, line + line);
                HttpListenerContext ctx = NextRequest();
                ErrorReportPayload payload = ReadPayload(ctx);
                Assert.Equal("POST", ctx.Request.HttpMethod);
                Assert.False(string.IsNullOrEmpty(payload.session_id));
                Assert.False(string.IsNullOrEmpty(payload.device_id));
                ErrorEvent evt = Assert.Single(payload.events);
                Assert.Equal("gateway_port_conflict", evt.type);
                Assert.Equal("listen EADDRINUSE: address already in use 127.0.0.1:8789", evt.message);
            }
            // After a 200 the buffer is empty, so nothing is left for a later run.
            Assert.Equal(0, _buffer.Count());
        }

        [Fact]
        public void RotatedShorterLogIsReadFromStart()
        {
            using (new ExceptionReporter(_config, _buffer))
            {
                // WriteAllText replaces the log with text shorter than the stored offset, so the
                // scanner restarts at 0 and reports this line.
                File.WriteAllText(_log, "Failed to load plugin x\n");
                ErrorReportPayload payload = ReadPayload(NextRequest());
                Assert.Equal("Failed to load plugin x", Assert.Single(payload.events).message);
            }
        }

        [Fact]
        public void FailedUploadKeepsEventsInBuffer()
        {
            using (new ExceptionReporter(_config, _buffer))
            {
                File.AppendAllText(_log, "Failed to load plugin feishu\n");
                // A 500 makes Send return false, so the event is requeued.
                Answer(NextRequest(), 500);
                bool kept = false;
                var until = DateTime.UtcNow.AddSeconds(10);
                // Polls rather than checking once, because the next tick drains the buffer again
                // to retry, so the count is 1 only between attempts.
                while (!kept && DateTime.UtcNow < until)
                {
                    Thread.Sleep(20);
                    kept = _buffer.Count() == 1;
                }
                Assert.True(kept, "the failed batch was not put back");
            }
        }
    }
}
