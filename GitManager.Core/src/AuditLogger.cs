/*
 * Appends audit events as single compact JSON lines to per-UTC-day files and reads them back
 * newest first with optional filters. Each write holds an in-process monitor and then the lock
 * from AtomicJsonStore.AcquireFileLock on a shared lock file. Retention pruning runs inside that
 * same critical section on every write. The convenience overload works out a severity and redacts
 * exception text before building the event.
 */
using System.Text;
using System.Text.Json;

namespace GitManager.Core;

public sealed class AuditLogger
{
    private readonly string _logRoot;
    private readonly int _retentionDays;
    private readonly string _lockPath;
    private readonly object _writeGate = new();
    /// <summary>
    /// Indentation is turned off because each event must fill exactly one line of the .jsonl file.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJsonOptions = new(JsonDefaults.Options) { WriteIndented = false };

    public AuditLogger(string logRoot, int retentionDays = 90)
    {
        _logRoot = logRoot;
        // Values outside 1 to 3650 days are clamped, so a retention of 0 becomes 1.
        _retentionDays = Math.Clamp(retentionDays, 1, 3650);
        Directory.CreateDirectory(_logRoot);
        _lockPath = Path.Combine(_logRoot, ".audit.lock");
    }

    public void Write(AuditEvent entry)
    {
        lock (_writeGate)
        using (AtomicJsonStore.AcquireFileLock(_lockPath, TimeSpan.FromSeconds(30)))
        {
            var line = JsonSerializer.Serialize(entry, CompactJsonOptions);
            var path = Path.Combine(_logRoot, "audit-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".jsonl");
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.WriteLine(line);
                writer.Flush();
                // Flushing the writer pushes the line into the stream, and the disk flush makes it
                // durable before the locks are released.
                stream.Flush(flushToDisk: true);
            }
            // Pruning uses each file's last write time, not the date in its name. A file that
            // fails to delete is left for a later write to retry.
            foreach (var old in Directory.EnumerateFiles(_logRoot, "audit-*.jsonl").Where(x => File.GetLastWriteTimeUtc(x) < DateTime.UtcNow.AddDays(-_retentionDays)))
                try { File.Delete(old); } catch { }
        }
    }

    public void Write(string source, string eventName, string result, string? message = null, string? requestId = null, string? user = null, string? repo = null, string? operation = null, double? durationMs = null, string? remoteAddress = null, Exception? exception = null)
    {
        // Any exception forces "error". Otherwise "denied", "cancelled" or "timeout" give "warn"
        // and everything else gives "info", so a "timeout" without an exception is logged as warn.
        var severity = exception is not null || result == "error" ? "error" : result is "denied" or "cancelled" or "timeout" ? "warn" : "info";
        Write(new AuditEvent(DateTimeOffset.UtcNow, severity, source, eventName, result, requestId, user, repo, operation, message, exception?.ToString() is { } detail ? Redact(detail) : null, durationMs, remoteAddress));
    }

    public IReadOnlyList<AuditEvent> Query(DateTimeOffset? from = null, DateTimeOffset? to = null, string? user = null, string? repo = null, int limit = 200)
    {
        limit = Math.Clamp(limit, 1, 5000);
        var results = new List<AuditEvent>();
        // Descending name order puts the newest day first because the yyyyMMdd stamp sorts
        // lexically. Lines are reversed so each day is also read newest first, and the walk
        // returns as soon as limit matches are collected.
        foreach (var file in Directory.EnumerateFiles(_logRoot, "audit-*.jsonl").OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase))
        {
            // ReadWrite sharing lets the query open a file that a writer holds open for append.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
            foreach (var raw in reader.ReadToEnd().Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                try
                {
                    // A line that fails to parse is skipped by the JsonException handler instead
                    // of ending the query.
                    var entry = JsonSerializer.Deserialize<AuditEvent>(raw, JsonDefaults.Options);
                    if (entry is null) continue;
                    // Both time bounds are inclusive. The user and repo filters compare
                    // case-insensitively and are ignored when blank.
                    if (from is not null && entry.Ts < from) continue;
                    if (to is not null && entry.Ts > to) continue;
                    if (!string.IsNullOrWhiteSpace(user) && !string.Equals(entry.User, user, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(repo) && !string.Equals(entry.Repo, repo, StringComparison.OrdinalIgnoreCase)) continue;
                    results.Add(entry);
                    if (results.Count >= limit) return results;
                }
                catch (JsonException) { }
            }
        }
        return results;
    }

    /// <summary>
    /// A keyword is redacted together with the value that follows it after ':' or '=', and after
    /// a Basic or Bearer scheme, so "password=x" or "Authorization: Basic x" keeps no secret.
    /// GitRuntimeManager passes its own keywords.
    /// </summary>
    internal static string Redact(string value, string keywords = "password|authorization|token") => System.Text.RegularExpressions.Regex.Replace(value, "(" + keywords + @")(""?\s*[:=]\s*(basic\s+|bearer\s+)?[^\s,;]+)?", "redacted", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
