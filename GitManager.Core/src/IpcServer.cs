/*
 * Carries management commands between the tool and the running service over a named pipe whose
 * name is made from the full data root, so each data root has its own service. Every connection
 * holds one request and one reply, each a single line of JSON in the JsonDefaults shape. The
 * service answers through DispatchAsync, which the management window can also call in-process when
 * no service answers, so both paths run the same core calls as the console commands.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace GitManager.Core;

public sealed class IpcClient
{
    /// <summary>
    /// Each call opens its own connection for exactly one request and one reply.
    /// </summary>
    public async Task<IpcResponse> SendAsync(string command, object? arguments, string dataRoot, CancellationToken cancellationToken = default)
    {
        // The root is made full before hashing, so a relative path and its full form reach the
        // same pipe. The full form also goes into the request for the service's data-root check.
        var fullRoot = Path.GetFullPath(dataRoot);
        await using var pipe = new NamedPipeClientStream(".", IpcServer.GetPipeName(fullRoot), PipeDirection.InOut, PipeOptions.Asynchronous);
        // No service answering within three seconds counts as not running; ConnectAsync throws.
        await pipe.ConnectAsync(3000, cancellationToken);
        // Null arguments serialize to a JSON null, which Read on the service side turns into a
        // default arguments object.
        var request = new IpcRequest { Command = command, DataRoot = fullRoot, Arguments = JsonSerializer.SerializeToElement(arguments, JsonDefaults.Options) };
        await IpcServer.WriteLineAsync(pipe, request, cancellationToken);
        // The service writes one line and then disposes the pipe, so a missing line means the
        // connection ended before any reply.
        var line = await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync(cancellationToken) ?? throw new IOException("The GitManager service closed the connection without a reply.");
        return JsonSerializer.Deserialize<IpcResponse>(line, JsonDefaults.Options) ?? throw new InvalidDataException("The GitManager service sent an invalid reply.");
    }
}

public sealed class IpcServer
{
    /// <summary>
    /// Each message must fit one line, so the shared options are used without indentation.
    /// </summary>
    private static readonly JsonSerializerOptions LineOptions = new(JsonDefaults.Options) { WriteIndented = false };
    /// <summary>
    /// _stop cancels both the accept loop and every handler; _loop is kept so StopAsync can wait
    /// for them.
    /// </summary>
    private readonly GitManagerPaths _paths;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public IpcServer(GitManagerPaths paths) { _paths = paths; }

    /// <summary>
    /// The pipe name is the data root's SHA-256 as lowercase hex, cut to 32 characters, behind a
    /// fixed prefix, so every root gives a 43-character name whatever its length. On Windows the
    /// root is lowercased first, so two spellings of one folder differing only in case reach the
    /// same service.
    /// </summary>
    public static string GetPipeName(string fullDataRoot)
    {
        var key = OperatingSystem.IsWindows() ? fullDataRoot.ToLowerInvariant() : fullDataRoot;
        return "GitManager-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant();
    }

    /// <summary>
    /// The loop runs on the thread pool so the caller is not blocked. StopAsync before Start only
    /// cancels the token.
    /// </summary>
    public void Start() => _loop = Task.Run(() => AcceptLoopAsync(_stop.Token));

    /// <summary>
    /// Cancelling makes the waiting instance end the loop, and the loop awaits all handlers.
    /// StopAsync returns only after in-flight commands have replied or been cancelled.
    /// </summary>
    public async Task StopAsync()
    {
        _stop.Cancel();
        if (_loop is not null) await _loop;
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        // Handlers are kept only so the loop can await them on shutdown.
        var handlers = new List<Task>();
        // Exactly one instance waits for a client at any time; each connected instance passes to
        // its handler.
        var pipe = CreatePipe();
        while (true)
        {
            // On cancellation the waiting instance is disposed here, because no handler owns it
            // yet.
            try { await pipe.WaitForConnectionAsync(cancellationToken); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            // The next instance exists before this one is handed off: off Windows the instances
            // share one listening socket, closed when the last of them is disposed, which would
            // reset a client that connected while none was waiting.
            var next = CreatePipe();
            // Finished handlers are dropped each round, so the list grows only with commands still
            // running.
            handlers.RemoveAll(x => x.IsCompleted);
            // The handler is not awaited, so a slow command does not hold up the next client. The
            // handler owns the instance and disposes it.
            handlers.Add(HandleAsync(pipe, cancellationToken));
            pipe = next;
        }
        await Task.WhenAll(handlers);
    }

    private NamedPipeServerStream CreatePipe()
    {
        var name = GetPipeName(_paths.DataRoot);
        // Off Windows the pipe gets no access rules.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Only administrators and the service account may send management commands.
        var security = new PipeSecurity();
        // Exactly two rules are added, full control for the built-in Administrators group and for
        // LocalSystem. No other identity gets a rule.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // MaxAllowedServerInstances lets the handed-off instances and the new waiting one coexist.
        // The two zero buffer sizes leave the sizes to the system.
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            IpcResponse response;
            try
            {
                // Only the first line is read. A client that connects and sends nothing keeps this
                // handler waiting until the service stops.
                var line = await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync(cancellationToken);
                var request = line is null ? null : JsonSerializer.Deserialize<IpcRequest>(line, JsonDefaults.Options);
                // A blank DataRoot resolves against the service's current directory. Roots compare
                // case-insensitively only on Windows, the same rule GetPipeName uses, so a request
                // naming a different root is refused even though it arrived on this pipe.
                response = request is null ? IpcResponse.Fail("Empty IPC request.")
                    : !string.Equals(Path.GetFullPath(string.IsNullOrWhiteSpace(request.DataRoot) ? "." : request.DataRoot), _paths.DataRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                        ? IpcResponse.Fail("This GitManager service serves another data root.")
                        : await DispatchAsync(_paths.DataRoot, request, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { response = IpcResponse.Fail(ex.Message); }
            catch (OperationCanceledException) { return; }
            // A client that has already gone away makes the write fail; that failure is dropped
            // because nobody is left to tell.
            try { await WriteLineAsync(pipe, response, cancellationToken); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        }
    }

    /// <summary>
    /// The serialized JSON escapes any newline inside strings and LineOptions disables indentation,
    /// so the added "\n" is the only line break and ends the message exactly. The flush puts the
    /// bytes on the pipe before the handler disposes it.
    /// </summary>
    internal static async Task WriteLineAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, LineOptions) + "\n");
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Runs one management command against the data root and records it in the audit log. Core
    /// errors, such as the refusal of an operation that needs a stopped service, become the failed
    /// reply.
    /// </summary>
    public static async Task<IpcResponse> DispatchAsync(string dataRoot, IpcRequest request, CancellationToken cancellationToken = default)
    {
        // Paths, store and logger are built per call, so settings edited between commands apply to
        // the next one.
        var paths = new GitManagerPaths(dataRoot);
        var store = new AtomicJsonStore(paths);
        // Settings are loaded before the try, so a failure here reaches the caller as an exception
        // rather than a logged failed reply. In HandleAsync it still becomes a failed reply.
        var logger = new AuditLogger(paths.LogRoot, new SettingsService(paths, store).Load().Log.RetentionDays);
        try
        {
            var response = await DispatchCoreAsync(paths, store, logger, request, cancellationToken);
            // Only the command name, outcome and error text are logged, never the arguments.
            logger.Write("IPC", request.Command, response.Success ? "success" : "error", response.Error);
            return response;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.Write("IPC", request.Command, "error", ex.Message, exception: ex);
            return IpcResponse.Fail(ex.Message);
        }
    }

    private static async Task<IpcResponse> DispatchCoreAsync(GitManagerPaths paths, AtomicJsonStore store, AuditLogger logger, IpcRequest request, CancellationToken cancellationToken)
    {
        // The services are built for each command from the same store and paths.
        var users = new UserService(store);
        var repositories = new RepositoryService(paths, new GitRuntimeManager(paths));
        switch (request.Command)
        {
            case "GetServiceStatus":
                // A fresh HttpGitServer is built here only to report status.
                return IpcResponse.Ok(new HttpGitServer(paths).GetStatus());
            case "UpdateUser":
            {
                var args = Read<UpdateUserArguments>(request);
                // Enabled is optional. When it is set, it is applied as a second store update
                // after the user is saved, and null leaves the flag as it was.
                var user = users.AddOrUpdateUser(args.Username, args.DisplayName, args.Password, args.IsAdmin);
                if (args.Enabled is { } enabled) users.SetUserEnabled(args.Username, enabled);
                return IpcResponse.Ok(user.Id);
            }
            case "DeleteUser":
                users.DeleteUser(Read<DeleteUserArguments>(request).Username);
                return IpcResponse.Ok();
            case "CreateToken":
            {
                var args = Read<CreateTokenArguments>(request);
                var (token, text) = users.CreateToken(args.Username, args.Name, args.Scopes);
                // This reply is the only place the full token text appears; only its hash is
                // stored.
                return IpcResponse.Ok(new { tokenId = token.Id, token = text });
            }
            case "RevokeToken":
                users.RevokeToken(Read<RevokeTokenArguments>(request).TokenId);
                return IpcResponse.Ok();
            case "UpdateAcl":
                new PermissionService(store).SaveAcl(Read<UpdateAclArguments>(request).Acl);
                return IpcResponse.Ok();
            case "UpdateGroups":
                users.SaveGroups(Read<UpdateGroupsArguments>(request).Groups);
                return IpcResponse.Ok();
            case "CreateRepository":
                // The service itself is running, so allowActiveService lets the operation go
                // ahead. The default branch comes from the settings read at this moment.
                await repositories.CreateBareAsync(Read<CreateRepositoryArguments>(request).Repo, new SettingsService(paths, store).Load().DefaultBranch, cancellationToken, allowActiveService: true);
                return IpcResponse.Ok();
            case "DeleteRepository":
            {
                var args = Read<DeleteRepositoryArguments>(request);
                repositories.DeleteRepository(args.Repo, args.Confirmation);
                return IpcResponse.Ok();
            }
            case "CreateBackup":
            {
                var args = Read<BackupArguments>(request);
                return IpcResponse.Ok(await new BackupService(paths).CreateZipBackupAsync(args.Repo, args.Type, cancellationToken, allowActiveService: true));
            }
            case "RestoreBackup":
            {
                var args = Read<RestoreBackupArguments>(request);
                new BackupService(paths).RestoreZipBackup(args.BackupPath, args.Repo, args.Overwrite);
                return IpcResponse.Ok();
            }
            case "GetCommitHistory":
            {
                var args = Read<CommitHistoryArguments>(request);
                return IpcResponse.Ok(await repositories.GetCommitHistoryAsync(args.Repo, args.Limit, cancellationToken));
            }
            case "QueryLogs":
            {
                var args = Read<QueryLogsArguments>(request);
                // The query runs against the same log folder that records this command.
                return IpcResponse.Ok(logger.Query(args.From, args.To, args.User, args.Repo, args.Limit));
            }
            case "ExportServer":
            {
                var args = Read<ServerExportArguments>(request);
                return IpcResponse.Ok(await new BackupService(paths).ExportServerAsync(args.ExportPath, args.IncludeLogs, cancellationToken));
            }
            case "ImportServer":
            {
                var args = Read<ServerImportArguments>(request);
                new BackupService(paths).ImportServer(args.ImportPath, args.Overwrite, args.ResetTokens);
                return IpcResponse.Ok();
            }
            default:
                // An unknown command is answered rather than thrown, and is still audited as an
                // error by DispatchAsync.
                return IpcResponse.Fail("Unknown IPC command: " + request.Command);
        }
    }

    /// <summary>
    /// Missing or null arguments, or a body that deserializes to null, yield a new T with its
    /// property defaults. Handlers therefore never see a null arguments object.
    /// </summary>
    private static T Read<T>(IpcRequest request) where T : new()
        => request.Arguments.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? new T() : request.Arguments.Deserialize<T>(JsonDefaults.Options) ?? new T();
}
