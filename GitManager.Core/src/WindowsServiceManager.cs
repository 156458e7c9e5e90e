/*
 * Installs and removes the service by running sc.exe and reading its exit codes and text output.
 * Install builds a quoted command line that points back at this executable in service mode,
 * creates an automatic-start service, and sets restart-on-failure actions. Uninstall stops a
 * running service, waits for it to report stopped, then deletes it. A service that is already
 * missing counts as done.
 */
using System.Text.RegularExpressions;

namespace GitManager.Core;

public static class WindowsServiceManager
{
    public const string ServiceName = "GitManagerService";
    public const string DisplayName = "GitManager Git Server";

    public static async Task InstallAsync(string exePath, string? dataRoot = null, CancellationToken cancellationToken = default)
    {
        // An empty or whitespace data root falls back to the GITMANAGER_DATA_ROOT environment
        // variable, which may itself be unset.
        dataRoot = string.IsNullOrWhiteSpace(dataRoot) ? Environment.GetEnvironmentVariable("GITMANAGER_DATA_ROOT") : dataRoot;
        var binPath = BuildServiceBinaryPath(exePath, dataRoot);
        await ProcessUtil.RunCheckedAsync("sc.exe", $"create GitManagerService binPath= \"{binPath}\" start= auto DisplayName= \"GitManager Git Server\"", cancellationToken: cancellationToken);

        // On successive failures the service restarts after 5, 30 and 60 seconds, and the failure
        // count resets after 86400 seconds.
        await ProcessUtil.RunCheckedAsync("sc.exe", "failure GitManagerService reset= 86400 actions= restart/5000/restart/30000/restart/60000", cancellationToken: cancellationToken);
    }

    public static string BuildServiceBinaryPath(string exePath, string? dataRoot = null)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            throw new ArgumentException("The service executable path is required.", nameof(exePath));
        }

        var fullExePath = Path.GetFullPath(exePath);
        var arguments = $"\"{fullExePath}\" --service";
        if (!string.IsNullOrWhiteSpace(dataRoot))
        {
            // A trailing backslash is doubled so it does not escape the closing quote; the
            // service still reads D:\data\ as D:\data\.
            arguments += $" --data-root \"{Regex.Replace(Path.GetFullPath(dataRoot), @"\\+$", "$0$0")}\"";
        }

        // Quotes are backslash-escaped, and the backslashes before them doubled, so the whole
        // command can nest inside the quoted binPath argument. For example, C:\gm\gm.exe with data
        // root D:\data becomes \"C:\gm\gm.exe\" --service --data-root \"D:\data\".
        return Regex.Replace(arguments, @"(\\*)""", "$1$1\\\"");
    }

    public static async Task UninstallAsync(CancellationToken cancellationToken = default)
    {
        var (queryExit, queryStdout, queryStderr) = await ProcessUtil.RunAsync("sc.exe", "query GitManagerService", cancellationToken: cancellationToken);
        var queryOutput = queryStdout + Environment.NewLine + queryStderr;
        // The code 1060 may come back as the exit code or only in the text, so both are checked.
        var serviceMissing = queryExit == 1060 || queryOutput.Contains("1060", StringComparison.OrdinalIgnoreCase);
        if (queryExit == 0 && !IsServiceStopped(queryOutput))
        {
            var (stopExit, stopStdout, stopStderr) = await ProcessUtil.RunAsync("sc.exe", "stop GitManagerService", cancellationToken: cancellationToken);
            var stopOutput = stopStdout + Environment.NewLine + stopStderr;
            // Exit code 1062, or 1062 in the output, is accepted alongside success.
            if (stopExit != 0 && stopExit != 1062 && !stopOutput.Contains("1062", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Unable to stop Windows service: {stopOutput.Trim()}");
            }

            // Polls once a second for up to 30 attempts, and a failed query also ends the wait.
            // Deletion follows in either case.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                var (currentExit, currentStdout, currentStderr) = await ProcessUtil.RunAsync("sc.exe", "query GitManagerService", cancellationToken: cancellationToken);
                var currentOutput = currentStdout + Environment.NewLine + currentStderr;
                if (currentExit != 0 || IsServiceStopped(currentOutput))
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }
        else if (queryExit != 0 && !serviceMissing)
        {
            // Only a failed query that is not a missing service is treated as an error.
            throw new InvalidOperationException($"Unable to query Windows service: {queryOutput.Trim()}");
        }

        if (serviceMissing)
        {
            return;
        }

        await ProcessUtil.RunCheckedAsync("sc.exe", "delete GitManagerService", cancellationToken: cancellationToken);
    }

    private static bool IsServiceStopped(string output)
    {
        // Either the word STOPPED or a state field of 1 under either label counts as stopped. The
        // \b keeps a value such as 10 from matching.
        return output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(output, @"(?:STATE|状态)\s*:\s*1\b", RegexOptions.IgnoreCase);
    }
}
