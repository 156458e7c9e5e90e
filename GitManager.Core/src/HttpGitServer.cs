/*
 * Serves Git repositories over Kestrel by running git http-backend as a CGI child process for each
 * request. StartAsync checks the Git runtime and the transport settings, syncs hooks for every
 * repository, then builds a web app with a /healthz endpoint and a catch-all route to
 * HandleGitAsync. Each request passes transport, size, concurrency, route, existence,
 * authentication and permission checks, in that order, before ExecuteGitBackendAsync pipes the
 * body into Git and CopyCgiResponseAsync relays Git's CGI headers and body back. Every rejection,
 * completion, cancellation and failure is audit-logged under a per-request id. All requests share
 * one semaphore of request slots, which StopAsync disposes.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace GitManager.Core;

public sealed class HttpGitServer
{
    private readonly GitManagerPaths _paths;
    private readonly AtomicJsonStore _store;
    private readonly AppSettings _settings;
    private readonly UserService _users;
    private readonly PermissionService _permissions;
    private readonly GitRuntimeManager _runtime;
    private readonly RepositoryService _repos;
    private readonly AuditLogger _logger;
    /// <summary>
    /// Bounds concurrent Git requests. The constructor sizes it from settings but never below one
    /// slot, so a configured 0 or a negative value still allows one request at a time.
    /// </summary>
    private readonly SemaphoreSlim _requestSlots;
    /// <summary>
    /// Null until StartAsync builds the app, and null again once StopAsync has taken it.
    /// </summary>
    private WebApplication? _app;
    public HttpGitServer(GitManagerPaths paths)
    {
        _paths = paths;
        _store = new AtomicJsonStore(paths);
        // Settings are loaded once here, and every later check in this class reads this same
        // object.
        _settings = new SettingsService(paths, _store).Load();
        _users = new UserService(_store);
        _permissions = new PermissionService(_store);
        _runtime = new GitRuntimeManager(paths);
        _repos = new RepositoryService(paths, _runtime);
        _logger = new AuditLogger(paths.LogRoot, _settings.Log.RetentionDays);
        _requestSlots = new SemaphoreSlim(Math.Max(1, _settings.Http.MaxConcurrentRequests));
    }
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Every validation below throws before any listener is opened. The runtime must be ready
        // before hooks are synced.
        _paths.EnsureLayout();
        var status = await _runtime.EnsureRuntimeAsync(cancellationToken);
        if (!status.Ready) throw new InvalidOperationException(status.Message);
        // HTTPS is required in every mode. Plain HTTP is only ever an extra listener, and only
        // DevelopmentMode permits it.
        if (!_settings.Https.Enabled) throw new InvalidOperationException("HTTPS must be enabled for production service mode.");
        if (_settings.Http.Enabled && !_settings.DevelopmentMode) throw new InvalidOperationException("HTTP is only allowed in DevelopmentMode.");
        // Hooks are brought up to date before the listeners open, so the first push already runs
        // them.
        foreach (var repo in _repos.ListRepositories()) await _repos.SyncHookAsync(repo, cancellationToken);
        // Empty Args keeps the host from reading the process command line as configuration.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(60));
        // With the default providers cleared, request outcomes are recorded only through
        // AuditLogger.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o =>
        {
            if (_settings.Http.Enabled && _settings.DevelopmentMode) o.Listen(ParseAddress(_settings.Http.ListenAddress), _settings.Http.Port);
            if (_settings.Https.Enabled)
            {
                var cert = LoadHttpsCertificate();
                o.Listen(ParseAddress(_settings.Https.ListenAddress), _settings.Https.Port, listen => listen.UseHttps(cert));
            }
            // Kestrel enforces the same body limit that HandleGitAsync checks against
            // Content-Length, so chunked uploads that declare no length are still bounded.
            o.Limits.MaxRequestBodySize = _settings.Http.MaxRequestBodyBytes;
            o.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(30);
            o.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(2);
            o.AddServerHeader = false;
        });
        _app = builder.Build();
        _app.Use(async (context, next) =>
        {
            // The Strict-Transport-Security header is only added to responses sent over HTTPS.
            if (context.Request.IsHttps) context.Response.Headers.StrictTransportSecurity = "max-age=31536000";
            await next();
        });
        // The literal /healthz route takes precedence over the catch-all below, so health checks
        // skip authentication and the Git backend.
        _app.MapGet("/healthz", () => Results.Json(new { status = "ok", httpsEnabled = _settings.Https.Enabled, gitReady = true }));
        // Every other path and method is handed to HandleGitAsync.
        _app.Map("/{**path}", HandleGitAsync);
        await _app.StartAsync(cancellationToken);
    }
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Interlocked.Exchange lets only one caller stop and dispose the app, so a repeated
        // StopAsync call skips that step.
        var app = Interlocked.Exchange(ref _app, null);
        if (app is not null) { await app.StopAsync(cancellationToken); await app.DisposeAsync(); }
        _requestSlots.Dispose();
    }
    public IReadOnlyList<string> ListeningAddresses => _app?.Services.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>()?.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses.ToList() ?? [];
    public GitManagerPaths Paths => _paths;
    public ServiceStatus GetStatus()
    {
        // Waits on the runtime check synchronously to report readiness and the Git version.
        var runtime = _runtime.EnsureRuntimeAsync().GetAwaiter().GetResult();
        return new(_settings.Http.Enabled, _settings.Http.Port, _settings.Https.Enabled, _settings.Https.Port, runtime.Ready, runtime.Version, _repos.ListRepositories().Count);
    }

    /// <summary>
    /// Each rejection writes a plain-text status, adds an audit entry and returns. The acquired
    /// flag records whether a slot was actually taken, so the finally block releases only slots
    /// this request holds.
    /// </summary>
    private async Task HandleGitAsync(HttpContext context)
    {
        var start = Stopwatch.GetTimestamp();
        var requestId = Guid.NewGuid().ToString("N");
        GitRoute? route = null;
        AuthenticatedUser? user = null;
        bool acquired = false;
        try
        {
            if (!context.Request.IsHttps && !_settings.DevelopmentMode)
            {
                await WriteTextAsync(context, StatusCodes.Status426UpgradeRequired, "HTTPS is required.");
                _logger.Write("HTTP", "GitRequestRejected", "denied", "https-required", requestId, remoteAddress: context.Connection.RemoteIpAddress?.ToString());
                return;
            }
            // A missing Content-Length is null, so this comparison is false and such bodies fall
            // through to Kestrel's own size limit.
            if (context.Request.ContentLength > 0 && context.Request.ContentLength > _settings.Http.MaxRequestBodyBytes)
            {
                await WriteTextAsync(context, StatusCodes.Status413PayloadTooLarge, "Request body is too large.");
                _logger.Write("HTTP", "GitRequestRejected", "denied", "request-too-large", requestId);
                return;
            }
            // Waits up to 5 seconds for a slot, then answers 503. If the client aborts while
            // waiting, the cancellation handler runs with acquired still false.
            if (!await _requestSlots.WaitAsync(TimeSpan.FromSeconds(5), context.RequestAborted))
            {
                await WriteTextAsync(context, StatusCodes.Status503ServiceUnavailable, "GitManager is busy.");
                _logger.Write("HTTP", "GitRequestRejected", "denied", "concurrency-limit", requestId);
                return;
            }
            acquired = true;
            // The timeout is clamped to 1 through 1440 minutes: 0 becomes 1 minute and 5000
            // becomes 1440. The linked token fires on either a client abort or the timeout.
            using var requestTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(Math.Clamp(_settings.Http.RequestTimeoutMinutes, 1, 1440)));
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, requestTimeout.Token);
            var cancellationToken = cancellation.Token;
            string? service = context.Request.Query.TryGetValue("service", out var serviceValues) ? serviceValues.ToString() : null;
            // The route is parsed from the path, the service query value and the method. On
            // failure, routeError is used as both the response body and the audit reason.
            if (!GitRepositoryPath.TryParseHttpRoute(context.Request.Path.Value ?? "/", service, context.Request.Method, out route, out var routeError) || route is null)
            {
                await WriteTextAsync(context, StatusCodes.Status400BadRequest, routeError!);
                _logger.Write("HTTP", "GitRequestRejected", "denied", routeError!, requestId);
                return;
            }
            // The repository directory is resolved under the repository root and its existence is
            // checked before any credentials are examined.
            if (!Directory.Exists(GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, route.Repo)))
            {
                await WriteTextAsync(context, StatusCodes.Status404NotFound, "Repository not found.");
                _logger.Write("HTTP", "GitRequestRejected", "denied", "repository-not-found", requestId, null, route.Repo);
                return;
            }
            // Besides the Authorization header, authentication is given the requested operation
            // and the remote address.
            user = _users.AuthenticateBasic(context.Request.Headers.Authorization.ToString(), route.Operation, context.Connection.RemoteIpAddress?.ToString());
            if (user is null)
            {
                // The WWW-Authenticate challenge prompts Git clients to retry with Basic
                // credentials.
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"GitManager\"";
                await WriteTextAsync(context, StatusCodes.Status401Unauthorized, "Authentication required.");
                _logger.Write("HTTP", "GitRequestRejected", "denied", "authentication-failed", requestId, null, route.Repo, remoteAddress: context.Connection.RemoteIpAddress?.ToString());
                return;
            }
            // Permissions are evaluated against users and groups loaded fresh on every request.
            if (!_permissions.HasPermission(route.Repo, user.UserId, route.Operation, _users.LoadUsers(), _users.LoadGroups()))
            {
                await WriteTextAsync(context, StatusCodes.Status403Forbidden, "Permission denied.");
                _logger.Write("HTTP", "GitRequestRejected", "denied", "permission-denied", requestId, user.Username, route.Repo, route.Operation.ToString());
                return;
            }
            await ExecuteGitBackendAsync(context, route, user, cancellationToken);
            _logger.Write("HTTP", "GitRequestCompleted", "success", null, requestId, user.Username, route.Repo, route.Operation.ToString(), Stopwatch.GetElapsedTime(start).TotalMilliseconds, context.Connection.RemoteIpAddress?.ToString());
        }
        catch (OperationCanceledException)
        {
            // A status can only be set before the response has started. Once Git output is
            // streaming, the audit entry alone records the outcome. The code is 499 when the
            // client aborted, and otherwise 408 for the request timeout.
            if (!context.Response.HasStarted)
                await WriteTextAsync(context, context.RequestAborted.IsCancellationRequested ? StatusCodes.Status499ClientClosedRequest : StatusCodes.Status408RequestTimeout, "Git request was cancelled or timed out.");
            _logger.Write("HTTP", "GitRequestCancelled", context.RequestAborted.IsCancellationRequested ? "cancelled" : "timeout", null, requestId, user?.Username, route?.Repo, route?.Operation.ToString());
        }
        catch (Exception ex)
        {
            if (!context.Response.HasStarted)
                await WriteTextAsync(context, StatusCodes.Status500InternalServerError, "Internal GitManager error.");
            _logger.Write("HTTP", "GitRequestFailed", "error", ex.Message, requestId, user?.Username, route?.Repo, route?.Operation.ToString(), Stopwatch.GetElapsedTime(start).TotalMilliseconds, exception: ex);
        }
        finally
        {
            // Only runs when the wait succeeded, so a rejected or aborted wait never over-releases
            // the semaphore.
            if (acquired) _requestSlots.Release();
        }
    }

    /// <summary>
    /// Starts git http-backend with CGI variables describing the request, pumps the request body
    /// into stdin while relaying stdout to the client, and drains stderr alongside. If a pump
    /// fails, the process tree is killed. A non-zero exit becomes an exception carrying redacted
    /// stderr.
    /// </summary>
    private async Task ExecuteGitBackendAsync(HttpContext context, GitRoute route, AuthenticatedUser user, CancellationToken cancellationToken)
    {
        var gitExe = await _runtime.GetGitExecutableAsync(cancellationToken);
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo(gitExe, "http-backend")
        {
            WorkingDirectory = _paths.RepositoryRoot,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        var env = process.StartInfo.Environment;
        // GIT_PROJECT_ROOT and PATH_INFO together select the repository. GIT_HTTP_EXPORT_ALL lets
        // the backend serve repositories that lack an export marker file, since access was already
        // decided by the caller.
        env["GIT_PROJECT_ROOT"] = _paths.RepositoryRoot;
        env["GIT_HTTP_EXPORT_ALL"] = "1";
        env["PATH_INFO"] = route.BackendPath;
        // CGI expects QUERY_STRING without the leading '?'.
        env["QUERY_STRING"] = context.Request.QueryString.Value?.TrimStart('?') ?? "";
        env["REQUEST_METHOD"] = context.Request.Method;
        env["CONTENT_TYPE"] = context.Request.ContentType ?? "";
        // CONTENT_LENGTH is set only when the client sent a length.
        if (context.Request.ContentLength is { } length) env["CONTENT_LENGTH"] = length.ToString();
        env["REMOTE_ADDR"] = context.Connection.RemoteIpAddress?.ToString() ?? "";
        env["SERVER_PROTOCOL"] = context.Request.Protocol;
        env["REMOTE_USER"] = user.Username;
        // The GITMANAGER_* variables carry the caller's identity and repository to child processes
        // such as repository hooks.
        env["GITMANAGER_USER"] = user.Username;
        env["GITMANAGER_USER_ID"] = user.UserId;
        env["GITMANAGER_PROTOCOL"] = context.Request.IsHttps ? "https" : "http";
        env["GITMANAGER_REPO"] = route.Repo;
        env["GITMANAGER_DATA_ROOT"] = _paths.DataRoot;
        process.Start();
        // A separate linked source lets this method cancel its own pumps on failure without
        // cancelling the caller's token.
        using var backendCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var backendToken = backendCts.Token;
        // When the token fires, the whole process tree is killed so any blocked pipe read or write
        // ends. Exceptions from a process that exits at the same moment are ignored.
        using var killRegistration = backendToken.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });
        // Stderr is read concurrently so a full stderr pipe cannot stall Git.
        var stderrTask = process.StandardError.ReadToEndAsync(backendToken);
        Task stdinTask;
        if (HttpMethods.IsPost(context.Request.Method))
        {
            // Do not await before draining the CGI output below. This avoids a
            // deadlock if Git emits an error while the client is still uploading.
            stdinTask = Task.Run(async () =>
            {
                // Disposing the stream closes Git's stdin after the body is copied, which signals
                // the end of the upload.
                await using var input = process.StandardInput.BaseStream;
                await context.Request.Body.CopyToAsync(input, backendToken);
            }, backendToken);
        }
        else
        {
            // Closing stdin at once gives Git end-of-input for requests without a body.
            process.StandardInput.Close();
            stdinTask = Task.CompletedTask;
        }
        var responseTask = CopyCgiResponseAsync(process.StandardOutput.BaseStream, context, backendToken);
        // If either pump fails, the code cancels, kills the process, waits for all three tasks so
        // none is left running, and rethrows the original exception.
        try { await Task.WhenAll(stdinTask, responseTask); }
        catch
        {
            backendCts.Cancel();
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            try { await Task.WhenAll(stdinTask, responseTask, stderrTask); } catch { }
            throw;
        }
        // The exit is awaited only after stdout has been fully relayed. By then the response has
        // usually started, so a failure here is only logged by the caller.
        await process.WaitForExitAsync(backendToken);
        var stderr = await stderrTask;
        if (process.ExitCode != 0) throw new InvalidOperationException($"git http-backend failed with exit code {process.ExitCode}: {RedactBackendError(stderr)}");
    }
    /// <summary>
    /// Reads one byte at a time so no body bytes end up in the header buffer. It stops at a blank
    /// line, either CRLF CRLF or LF LF. Then it applies the headers and copies the rest of stdout
    /// as the body. For example, "Status: 404 Not Found" sets the status to 404.
    /// </summary>
    private static async Task CopyCgiResponseAsync(Stream stdout, HttpContext context, CancellationToken cancellationToken)
    {
        var headerBytes = new List<byte>(512);
        var one = new byte[1];
        while (await stdout.ReadAsync(one, cancellationToken) != 0)
        {
            headerBytes.Add(one[0]);
            var count = headerBytes.Count;
            if (count >= 4 && headerBytes[count - 4] == 13 && headerBytes[count - 3] == 10 && headerBytes[count - 2] == 13 && headerBytes[count - 1] == 10) break;
            if (count >= 2 && headerBytes[count - 2] == 10 && headerBytes[count - 1] == 10) break;
            // Header output beyond 64 KiB aborts the request.
            if (headerBytes.Count > 64 * 1024) throw new InvalidOperationException("CGI response headers are too large.");
        }
        // CRLF is normalized to LF, and empty entries are dropped, so the terminating blank line
        // produces no header.
        foreach (var rawLine in System.Text.Encoding.ASCII.GetString(headerBytes.ToArray()).Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = rawLine.IndexOf(':');
            // Lines with no name before a colon are skipped.
            if (colon <= 0) continue;
            var name = rawLine[..colon].Trim();
            var value = rawLine[(colon + 1)..].Trim();
            if (name.Equals("Status", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(value.Split(' ', 2)[0], out var code)) context.Response.StatusCode = code;
                continue;
            }
            // Hop-by-hop headers are dropped because Kestrel manages connection framing itself.
            if (IsHopByHopHeader(name)) continue;
            context.Response.Headers[name] = value;
        }
        await stdout.CopyToAsync(context.Response.Body, cancellationToken);
    }
    private static bool IsHopByHopHeader(string name) =>
        name.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Proxy-Authenticate", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("TE", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Trailer", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// pfx mode loads the configured file with its decrypted password. Any other mode is allowed
    /// only in DevelopmentMode and uses a self-signed certificate that is generated once under the
    /// config root and reused. Both paths validate the certificate before returning it.
    /// </summary>
    private X509Certificate2 LoadHttpsCertificate()
    {
        if (_settings.Https.CertificateMode.Equals("pfx", StringComparison.OrdinalIgnoreCase))
        {
            if (!File.Exists(_settings.Https.PfxPath)) throw new FileNotFoundException("Configured HTTPS PFX certificate was not found.", _settings.Https.PfxPath);
            // EphemeralKeySet keeps the private key out of the persistent key store.
            var cert = new X509Certificate2(_settings.Https.PfxPath, SecretProtector.Unprotect(_settings.Https.EncryptedPfxPassword), X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
            CertificateValidator.Validate(cert);
            return cert;
        }
        if (!_settings.DevelopmentMode) throw new InvalidOperationException("Self-signed HTTPS certificates are only allowed in DevelopmentMode.");
        var path = System.IO.Path.Combine(_paths.ConfigRoot, "selfsigned.pfx");
        if (!File.Exists(path))
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=GitManager", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1", "Server Authentication")], false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            san.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(san.Build(false));
            // Valid from one day before now for three years, covering localhost and both loopback
            // addresses. The backdating lets clients whose clocks run slightly behind still accept
            // it.
            var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(3));
            File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, "GitManager-Local-SelfSigned"));
        }
        var loaded = new X509Certificate2(path, "GitManager-Local-SelfSigned", X509KeyStorageFlags.MachineKeySet);
        CertificateValidator.Validate(loaded);
        return loaded;
    }
    private static IPAddress ParseAddress(string address) => address switch { "*" or "0.0.0.0" => IPAddress.Any, "::" => IPAddress.IPv6Any, _ => IPAddress.Parse(address) };
    private static async Task WriteTextAsync(HttpContext context, int statusCode, string message)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "text/plain; charset=utf-8";
        // Writes the message as UTF-8, matching the declared charset.
        await context.Response.WriteAsync(message);
    }
    /// <summary>
    /// Case-insensitive replacement of both words happens before stderr is placed into the
    /// exception message.
    /// </summary>
    private static string RedactBackendError(string message) => message.Replace("password", "redacted", StringComparison.OrdinalIgnoreCase).Replace("Authorization", "redacted", StringComparison.OrdinalIgnoreCase).Trim();
}
