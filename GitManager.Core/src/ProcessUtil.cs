/*
 * Runs an external program with redirected output and returns its exit code, stdout and stderr.
 * The whole process tree is killed on cancellation or failure. RunCheckedAsync turns a nonzero
 * exit into an exception.
 */
using System.Diagnostics;

namespace GitManager.Core;

public static class ProcessUtil
{
    public static async Task<(int ExitCode, string stdout, string stderr)> RunAsync(string file, string arguments, string? workingDirectory = null, IDictionary<string,string>? environment = null, CancellationToken cancellationToken = default)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = workingDirectory ?? AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Entries override the inherited environment for this child only, and null values become
        // empty strings.
        if (environment is not null) foreach (var kv in environment) process.StartInfo.Environment[kv.Key] = kv.Value ?? "";
        process.Start();
        // When the token fires, the process tree is killed even while reads are pending. Errors
        // from an already-exited process are ignored.
        using var registration = cancellationToken.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });
        try
        {
            // Both streams are drained concurrently before waiting for exit, so a child that fills
            // one pipe cannot stall.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return (process.ExitCode, await stdoutTask, await stderrTask);
        }
        catch
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
    }

    public static async Task RunCheckedAsync(string file, string arguments, string? workingDirectory = null, IDictionary<string,string>? environment = null, CancellationToken cancellationToken = default)
    {
        var (code, stdout, stderr) = await RunAsync(file, arguments, workingDirectory, environment, cancellationToken);
        if (code != 0)
        {
            // Non-blank stdout and stderr are joined into the message, which is prefixed with the
            // executable's file name and exit code, for example "git failed with exit code 128:
            // ...".
            var message = string.Join(Environment.NewLine, new[] { stdout, stderr }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            throw new InvalidOperationException($"{System.IO.Path.GetFileName(file)} failed with exit code {code}: {message}");
        }
    }
}
