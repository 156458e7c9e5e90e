/*
 * Runs the built program as a user would: the GitManager executable copied beside the tests, with
 * a new data root, arguments, optional standard input and environment. Also starts `--service` as
 * a background process, waits for its listeners, stops it with SIGINT, and runs git itself.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace GitManager.Tests;

/// <summary>
/// Every child process gets all of its standard streams redirected, and its arguments go one by one
/// through ArgumentList, so no shell quoting is involved. Run and Git both go through RunProcess,
/// which starts reading output and error before it writes any input, then waits at most two
/// minutes. ServiceProcess instead reads line by line through events. It gathers all text into one
/// locked buffer and the announced listener addresses into a list, and its constructor returns only
/// once the startup line appears or standard output ends. Stop sends SIGINT, waits, and returns the
/// exit code, and Dispose calls it before releasing the handle.
/// </summary>
public sealed record RunResult(int ExitCode, string Stdout, string Stderr);

public static class TestSupport
{
    public static string ProgramPath => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "GitManager.exe" : "GitManager");
    /// <summary>
    /// This climbs five directories above the test output folder, so it depends on the build output
    /// layout.
    /// </summary>
    public static string StubsPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));

    public static string NewDataRoot()
    {
        // Twelve hex characters of a fresh GUID make the name, so parallel tests each get their
        // own empty root.
        var path = Path.Combine(Path.GetTempPath(), "gm-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(path);
        return path;
    }

    public static RunResult Run(string dataRoot, string? stdin, params string[] args) => Run(dataRoot, stdin, null, args);

    public static RunResult Run(string dataRoot, string? stdin, IDictionary<string, string>? environment, params string[] args)
        => RunProcess(ProgramPath, new[] { "--data-root", dataRoot }.Concat(args), stdin, environment, null);

    /// <summary>
    /// Git runs with no standard input, in the given directory, with GitEnvironment applied.
    /// </summary>
    public static RunResult Git(string workingDirectory, params string[] args) => RunProcess("git", args, null, GitEnvironment, workingDirectory);

    /// <summary>
    /// Keeps git from asking for credentials or reading the machine's own settings.
    /// </summary>
    public static readonly Dictionary<string, string> GitEnvironment = new()
    {
        ["GIT_TERMINAL_PROMPT"] = "0",
        ["GIT_CONFIG_NOSYSTEM"] = "1",
        ["GIT_AUTHOR_NAME"] = "Test", ["GIT_AUTHOR_EMAIL"] = "test@example.invalid",
        ["GIT_COMMITTER_NAME"] = "Test", ["GIT_COMMITTER_EMAIL"] = "test@example.invalid",
    };

    public static RunResult RunProcess(string file, IEnumerable<string> args, string? stdin, IDictionary<string, string>? environment, string? workingDirectory)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        if (workingDirectory is not null) info.WorkingDirectory = workingDirectory;
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (environment is not null) foreach (var (key, value) in environment) info.Environment[key] = value;
        using var process = Process.Start(info)!;
        // Both pipes are already being drained before stdin is written, so a child that fills its
        // output pipe cannot deadlock against the write.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (stdin is not null) process.StandardInput.Write(stdin);
        // Input is closed even when none is given, so a program reading to end of input finishes.
        process.StandardInput.Close();
        // After 120,000 ms the whole process tree is killed, and the exception names the command.
        if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException(file + " " + string.Join(" ", args)); }
        // The untimed wait lets redirected output reach end of stream before the results are read.
        process.WaitForExit();
        return new RunResult(process.ExitCode, stdout.Result, stderr.Result);
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose. Stopping the listener frees the port, but nothing
        // reserves it for the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// `--service` running as a child process until disposed; disposal sends SIGINT as Ctrl+C would.
/// </summary>
public sealed class ServiceProcess : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// The event handlers run on other threads, hence the locks on this buffer and on Addresses.
    /// </summary>
    private readonly System.Text.StringBuilder _output = new();
    public List<string> Addresses { get; } = new();

    public ServiceProcess(string dataRoot, IDictionary<string, string>? environment = null)
    {
        var info = new ProcessStartInfo(TestSupport.ProgramPath) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
        foreach (var arg in new[] { "--data-root", dataRoot, "--service" }) info.ArgumentList.Add(arg);
        if (environment is not null) foreach (var (key, value) in environment) info.Environment[key] = value;
        _process = Process.Start(info)!;
        // Completing on end of output as well means a service that exits early fails fast, not
        // after 60 seconds.
        var started = new TaskCompletionSource();
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) { started.TrySetResult(); return; }
            lock (_output) _output.AppendLine(e.Data);
            if (e.Data.StartsWith("Listening on ")) lock (Addresses) Addresses.Add(e.Data["Listening on ".Length..]);
            if (e.Data.StartsWith("GitManager service running")) started.TrySetResult();
        };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!started.Task.Wait(60_000) || _process.HasExited) throw new InvalidOperationException("Service did not start: " + Output);
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// The port of the first listener whose address starts with the given scheme.
    /// </summary>
    public int Port(string scheme) => int.Parse(Regex.Match(Addresses.First(x => x.StartsWith(scheme + "://")), @":(\d+)$").Groups[1].Value);

    public int Stop()
    {
        if (!_process.HasExited)
        {
            // The external kill command delivers SIGINT. If the service does not exit within 30
            // seconds, its tree is killed.
            Process.Start("kill", ["-INT", _process.Id.ToString()])!.WaitForExit();
            if (!_process.WaitForExit(30_000)) _process.Kill(true);
        }
        // This final wait makes ExitCode readable even when the process had already exited.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose() { Stop(); _process.Dispose(); }
}
