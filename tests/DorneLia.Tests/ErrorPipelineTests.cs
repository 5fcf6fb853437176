/*
 * Unit tests for the pieces the reporter relies on: log-line rules, text redaction, the on-disk
 * event buffer and translated strings. Each test builds its own instances, and the buffer tests
 * work in a unique temp folder that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalbeDex;
using Xunit;

namespace DorneLia.Tests
{
    public class OpenClawLogRuleEngineTests
    {
        /// <summary>
        /// Each row pairs a log line with the type and level its rule must produce; every match
        /// must carry source gateway.
        /// </summary>
        [Theory]
        [InlineData("config invalid: agents.defaults", "config_corrupt", "fatal")]
        [InlineData("JSON5 parse failed at line 3", "config_corrupt", "fatal")]
        [InlineData("gateway disconnected code=1006", "gateway_disconnect", "warn")]
        [InlineData("request failed: missing scope operator.read", "auth_missing_scope", "warn")]
        [InlineData("listen EADDRINUSE: address already in use 127.0.0.1:8789", "gateway_port_conflict", "fatal")]
        [InlineData("uncaughtException: boom", "gateway_uncaught_exception", "fatal")]
        [InlineData("Failed to load plugin feishu", "plugin_load_failed", "error")]
        [InlineData("device_token_mismatch for client", "auth_error", "warn")]
        public void EachRuleGivesItsTypeAndLevel(string line, string type, string level)
        {
            ErrorEvent evt = new OpenClawLogRuleEngine().MatchLine(line, DateTime.UtcNow);
            Assert.Equal(type, evt.type);
            Assert.Equal(level, evt.level);
            Assert.Equal("gateway", evt.source);
        }

        [Fact]
        public void LeadingTimestampIsStrippedAndMessageSanitized()
        {
            var engine = new OpenClawLogRuleEngine();
            // The bracketed leading timestamp is removed, the email is masked, context raw holds
            // the same cleaned text, and occurred_at comes from the UTC time passed in, not from
            // the log text.
            ErrorEvent evt = engine.MatchLine("[2026-12-01 10:00:00.123+08:00] unauthorized for admin@example.com", new DateTime(2026, 12, 1, 2, 0, 0, DateTimeKind.Utc));
            Assert.Equal("unauthorized for ***@***.***", evt.message);
            Assert.Equal(evt.message, evt.context["raw"]);
            Assert.StartsWith("2026-12-01T02:00:00", evt.occurred_at);
            // A bare leading time of day is stripped as well.
            Assert.Equal("port in use", engine.MatchLine("10:00:01 port in use", DateTime.UtcNow).message);
        }

        [Fact]
        public void UnmatchedOrBlankLineGivesNull()
        {
            var engine = new OpenClawLogRuleEngine();
            // An ordinary info line and a whitespace-only line both give null, which the scanner
            // treats as no event.
            Assert.Null(engine.MatchLine("gateway listening on 127.0.0.1:8789", DateTime.UtcNow));
            Assert.Null(engine.MatchLine("   ", DateTime.UtcNow));
        }
    }

    public class ErrorSanitizerTests
    {
        [Fact]
        public void RedactsTokensHexEmailPhoneAndUserPath()
        {
            // One input covers five kinds of redaction: a bearer token, a 32-character hex key, an
            // email, a phone number and the user folder in a Windows profile path.
            string s = ErrorSanitizer.Sanitize(
                "Bearer abc.DEF-123 key=0123456789abcdef0123456789abcdef mail a.b@corp.cn tel 13912345678 C:\\Users\\alice\\app");
            Assert.Equal("[REDACTED_TOKEN] key=[REDACTED_HEX] mail ***@***.*** tel 138****8888 C:\\Users\\***\\app", s);
        }

        [Fact]
        public void CutsAt2000CharactersAndEmptyStaysEmpty()
        {
            // Longer text is cut to exactly 2000 characters, and null comes back as an empty
            // string.
            Assert.Equal(2000, ErrorSanitizer.Sanitize(new string('x', 2500)).Length);
            Assert.Equal("", ErrorSanitizer.Sanitize(null));
        }
    }

    public class ErrorBufferStoreTests : IDisposable
    {
        /// <summary>
        /// A random folder per test instance keeps tests from sharing a buffer file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dornelia-buffer-" + Guid.NewGuid().ToString("N"));
        private string PathOf() => System.IO.Path.Combine(_dir, "buffer.jsonl");
        private static ErrorEvent Evt(string id) => new ErrorEvent { event_id = id, type = "t", message = "m" + id };
        private static List<string> Ids(List<ErrorEvent> list) => list.ConvertAll(e => e.event_id);

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void AppendDropsOldestPastMaximum()
        {
            var store = new ErrorBufferStore(PathOf(), 10);
            // With a cap of 10, appending ids 0 to 11 drops 0 and 1, so the front of the store is
            // 2, 3.
            for (int i = 0; i < 12; i++) store.Append(Evt(i.ToString()));
            Assert.Equal(10, store.Count());
            Assert.Equal(new[] { "2", "3" }, Ids(store.DrainBatch(2)));
        }

        [Fact]
        public void DrainBatchTakesFromFrontAndRemoves()
        {
            var store = new ErrorBufferStore(PathOf(), 10);
            for (int i = 0; i < 5; i++) store.Append(Evt(i.ToString()));
            Assert.Equal(new[] { "0", "1", "2" }, Ids(store.DrainBatch(3)));
            Assert.Equal(new[] { "3", "4" }, Ids(store.DrainBatch(10)));
            // Draining an empty store returns an empty list, not null.
            Assert.Empty(store.DrainBatch(1));
        }

        [Fact]
        public void RequeueFrontPutsBatchFirstAndTrimsTail()
        {
            var store = new ErrorBufferStore(PathOf(), 10);
            // Trace: draining 0 and 1 leaves 2 to 9. Adding 10, 11 and 12 passes the cap and drops
            // 2, leaving 3 to 12. Requeuing 0 and 1 in front makes 12 items, and trimming the tail
            // back to 10 removes 11 and 12, giving 0, 1, 3 to 10.
            for (int i = 0; i < 10; i++) store.Append(Evt(i.ToString()));
            List<ErrorEvent> batch = store.DrainBatch(2);
            store.Append(Evt("10"));
            store.Append(Evt("11"));
            store.Append(Evt("12"));
            store.RequeueFront(batch);
            List<string> all = Ids(store.DrainBatch(100));
            Assert.Equal(10, all.Count);
            Assert.Equal(new[] { "0", "1", "3" }, all.GetRange(0, 3));
            Assert.Equal("10", all[9]);
        }

        [Fact]
        public void BadLineIsSkippedAndEventsSurviveNewInstance()
        {
            new ErrorBufferStore(PathOf(), 10).Append(Evt("a"));
            // A corrupt line written between two instances must be skipped on load, and events
            // from earlier instances must still be read back from the file.
            File.AppendAllText(PathOf(), "{not json\n");
            new ErrorBufferStore(PathOf(), 10).Append(Evt("b"));
            Assert.Equal(new[] { "a", "b" }, Ids(new ErrorBufferStore(PathOf(), 10).DrainBatch(10)));
        }
    }

    public class I18nTests
    {
        [Fact]
        public void UnknownKeyComesBackAsItself()
        {
            // An unknown key comes back unchanged, while a known key must map to text that differs
            // from the key.
            Assert.Equal("NoSuchKey_xyz", I18n.T("NoSuchKey_xyz"));
            Assert.NotEqual("RecoveryTitle", I18n.T("RecoveryTitle"));
        }
    }
}
