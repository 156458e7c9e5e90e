/*
 * Runs the service: under the Windows service control manager when it launched the process, and
 * in the console otherwise. The worker holds the service lock for the data root, starts the Git
 * HTTP(S) server and the IPC server, reports that it has started, waits until it is told to stop,
 * then stops both and writes an audit record for the start and the stop.
 */
namespace GitManager.Core;

public static class ServiceMode
{
    public static async Task<int> RunAsync(string? dataRoot, CancellationToken cancellationToken)
    {
        var paths = new GitManagerPaths(dataRoot);
        if (OperatingSystem.IsWindows() && WindowsNativeService.TryRun(paths.DataRoot) is { } exitCode) return exitCode;
        await RunWorkerAsync(paths.DataRoot, cancellationToken, () => Console.WriteLine("GitManager service running for " + paths.DataRoot + ". Press Ctrl+C to stop."));
        Console.WriteLine("GitManager service stopped.");
        return 0;
    }

    public static async Task RunWorkerAsync(string? dataRoot, CancellationToken cancellationToken, Action? onStarted = null)
    {
        var paths = new GitManagerPaths(dataRoot);
        paths.EnsureLayout();
        // Holding the lock for the whole run is what makes offline-only commands refuse to run.
        using var guard = ServiceActivityGuard.Acquire(paths);
        var settings = new SettingsService(paths, new AtomicJsonStore(paths)).Load();
        var logger = new AuditLogger(paths.LogRoot, settings.Log.RetentionDays);
        var server = new HttpGitServer(paths);
        var ipc = new IpcServer(paths);
        try
        {
            await server.StartAsync(cancellationToken);
            ipc.Start();
            logger.Write("Service", "ServiceStarted", "success", string.Join(" ", server.ListeningAddresses));
            // The bound addresses go to stdout, so a console caller that asked for port 0 learns
            // the ports; under the service control manager nobody reads them.
            foreach (var address in server.ListeningAddresses) Console.WriteLine("Listening on " + address);
            onStarted?.Invoke();
            try { await Task.Delay(Timeout.Infinite, cancellationToken); }
            catch (OperationCanceledException) { }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.Write("Service", "ServiceFailed", "error", ex.Message, exception: ex);
            throw;
        }
        finally
        {
            await ipc.StopAsync();
            await server.StopAsync();
        }
        logger.Write("Service", "ServiceStopped", "success");
    }
}
