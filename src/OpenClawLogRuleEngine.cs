using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RalbeDex
{
    /// <summary>
    /// Turns one gateway log line into an ErrorEvent through keyword rules. Lines that match no
    /// rule produce nothing.
    /// </summary>
    public class OpenClawLogRuleEngine
    {
        private static readonly Regex LeadingDateTime = new Regex(
            @"^\s*\[?\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(?:[\.,]\d+)?(?:Z|[+\-]\d{2}:?\d{2})?\]?\s*",
            RegexOptions.Compiled);

        private static readonly Regex LeadingTime = new Regex(
            @"^\s*\[?\d{2}:\d{2}:\d{2}(?:[\.,]\d+)?\]?\s*",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns null for blank input or when no rule matches. The event time comes from the
        /// caller and is never read from the stamp on the line.
        /// </summary>
        public ErrorEvent MatchLine(string rawLine, DateTime occurredAtUtc)
        {
            if (string.IsNullOrWhiteSpace(rawLine)) return null;
            string content = NormalizeLine(rawLine);
            string lowered = content.ToLowerInvariant();
            string type = null;
            string level = null;

            // Rules are tried in order and the first match wins, so a line holding both "config
            // invalid" and "unauthorized" becomes config_corrupt.
            if (Contains(lowered, "config invalid") || Contains(lowered, "json5 parse failed"))
            {
                type = "config_corrupt";
                level = "fatal";
            }
            else if (Contains(lowered, "disconnected") && Contains(lowered, "code=1006"))
            {
                type = "gateway_disconnect";
                level = "warn";
            }
            else if (Contains(lowered, "missing scope"))
            {
                type = "auth_missing_scope";
                level = "warn";
            }
            else if (Contains(lowered, "eaddrinuse") || Contains(lowered, "port in use") || Contains(lowered, "address already in use"))
            {
                type = "gateway_port_conflict";
                level = "fatal";
            }
            else if (Contains(lowered, "uncaughtexception") || Contains(lowered, "unhandledrejection"))
            {
                type = "gateway_uncaught_exception";
                level = "fatal";
            }
            else if (Contains(lowered, "failed to load") && Contains(lowered, "plugin"))
            {
                type = "plugin_load_failed";
                level = "error";
            }
            else if (Contains(lowered, "device_token_mismatch") || Contains(lowered, "unauthorized"))
            {
                type = "auth_error";
                level = "warn";
            }
            if (type == null) return null;

            // The message and the "raw" context entry both hold the sanitized text. The
            // unsanitized line is never put on the event.
            string safeMessage = ErrorSanitizer.Sanitize(content);
            return new ErrorEvent
            {
                event_id = Guid.NewGuid().ToString("D"),
                level = level,
                source = "gateway",
                type = type,
                message = safeMessage,
                stack = "",
                context = new Dictionary<string, string>
                {
                    { "raw", safeMessage }
                },
                occurred_at = occurredAtUtc.ToString("o")
            };
        }

        private static string NormalizeLine(string raw)
        {
            string value = (raw ?? "").Trim();
            // The date-time pattern runs first. A time-only stamp left right after it is then
            // stripped as well.
            value = LeadingDateTime.Replace(value, "");
            value = LeadingTime.Replace(value, "");
            return value;
        }

        private static bool Contains(string source, string part)
        {
            // The ordinal comparison keeps matching independent of the current culture.
            return source.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
