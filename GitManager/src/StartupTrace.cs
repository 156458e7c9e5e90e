/*
 * Appends lines tagged with a timestamp and process id to a startup log. The log's location is
 * chosen once, on first use, as the first writable one of machine-wide app data, per-user app data
 * and the temp folder. One lock covers both choosing the path and writing, so lines from different
 * threads stay whole, and write failures are swallowed.
 */
using System.IO;
using System.Text;

namespace GitManager;

internal static class StartupTrace
{
    private static readonly object Sync = new();
    private static string? _path;

    public static string Path
    {
        get
        {
            lock (Sync)
            {
                // Cached after the first call, so the folders are probed at most once per process.
                return _path ??= SelectPath();
            }
        }
    }

    public static void Write(string message, Exception? exception = null)
    {
        // Built outside the lock; the "O" format gives a round-trip ISO 8601 timestamp with its
        // offset.
        var line = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("O"))
            .Append(" pid=").Append(Environment.ProcessId)
            .Append(' ').Append(message);
        if (exception is not null)
            line.Append(" | ").Append(exception);

        lock (Sync)
        {
            try
            {
                // Monitor locks are reentrant, so reading Path while Sync is already held does not
                // deadlock.
                File.AppendAllText(Path, line.AppendLine().ToString(), Encoding.UTF8);
            }
            catch
            {
                // Logging must not obscure the original startup failure.
            }
        }
    }

    private static string SelectPath()
    {
        var candidates = new[]
        {
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GitManager", "logs", "startup.log"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GitManager", "logs", "startup.log"),
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GitManager", "startup.log")
        };
        foreach (var candidate in candidates)
        {
            try
            {
                var directory = System.IO.Path.GetDirectoryName(candidate)
                    ?? throw new InvalidOperationException("Startup log directory is unavailable.");
                Directory.CreateDirectory(directory);
                // Opening the file for append proves it is writable; the handle is released right
                // away.
                using var _ = File.Open(candidate, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                return candidate;
            }
            catch
            {
                // Try the next writable location.
            }
        }
        // If every candidate fails, a temp file path is returned without a probe; later writes
        // there may also fail and be ignored.
        return System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "GitManager-startup-unavailable.log");
    }
}
