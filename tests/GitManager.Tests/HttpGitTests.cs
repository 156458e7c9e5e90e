/*
 * Serves Git through the built program's `--service` and uses it with the git command line and
 * HttpClient on 127.0.0.1: clone, push and fetch over HTTP with a password and with tokens, the
 * 400/401/403/404 answers and /healthz, the pre-receive hook's branch and tag rules with their
 * messages reaching git's stderr, HTTPS with the self-signed and with a PFX certificate, and a
 * clean stop on SIGINT with its audit records.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GitManager.Core;
using Xunit;

namespace GitManager.Tests;

public sealed class HttpGitTests
{
    private static void Ok(RunResult result) => Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);

    private static RunResult Git(string cwd, params string[] args) => TestSupport.Git(cwd, args);

    /// <summary>
    /// Creates the users (alice with write, bob with read) and the empty repository r.git through
    /// the console commands, as an administrator would while the service is stopped.
    /// </summary>
    private static void Setup(string root, params string[] listenerArgs)
    {
        Ok(TestSupport.Run(root, "alice-pw\n", "--create-user", "--username", "alice", "--password-stdin"));
        Ok(TestSupport.Run(root, "bob-pw\n", "--create-user", "--username", "bob", "--password-stdin"));
        Ok(TestSupport.Run(root, null, "--create-repo", "--repo", "r.git"));
        Ok(TestSupport.Run(root, null, "--grant", "--repo", "r.git", "--username", "alice", "--permission", "write"));
        Ok(TestSupport.Run(root, null, "--grant", "--repo", "r.git", "--username", "bob", "--permission", "read"));
        Ok(TestSupport.Run(root, null, ["--set-listeners", .. listenerArgs]));
    }

    private static string Token(string root, string username, string scope)
    {
        var result = TestSupport.Run(root, null, "--create-token", "--username", username, "--scopes", scope);
        Ok(result);
        return result.Stdout.Trim().Split('\n').Last().Trim();
    }

    private static void Commit(string cwd, string text)
    {
        File.AppendAllText(Path.Combine(cwd, "f.txt"), text + "\n");
        Ok(Git(cwd, "add", "f.txt"));
        Ok(Git(cwd, "commit", "-q", "-m", text));
    }

    [Fact]
    public async Task HttpServesGitWithAuthPermissionsAndHookRules()
    {
        var root = TestSupport.NewDataRoot();
        var (http, https) = (TestSupport.FreePort(), TestSupport.FreePort());
        Setup(root, "--http-enabled", "true", "--http-port", http.ToString(), "--https-port", https.ToString());
        var bobRead = Token(root, "bob", "git:read");
        var aliceWrite = Token(root, "alice", "git:write");
        // Rules: main may not be rewritten, locked takes no direct push, rel/* only from the
        // group that alice is in; existing tags may be neither moved nor deleted.
        var store = new AtomicJsonStore(new GitManagerPaths(root));
        var alice = new UserService(store).LoadUsers().Users.Single(x => x.Username == "alice");
        store.Save("groups.json", new GroupsDocument { Groups = [new GitGroup { Id = "grp_rel", Name = "rel", UserIds = [alice.Id] }] });
        var permissions = new PermissionService(store);
        var acl = permissions.LoadAcl();
        var repo = acl.Repositories.Single(x => x.Repo == "r.git");
        repo.TagRules = new TagRules { DenyDelete = true, DenyUpdateExisting = true };
        repo.BranchProtections =
        [
            new BranchProtection { Pattern = "refs/heads/main", DenyNonFastForward = true },
            new BranchProtection { Pattern = "refs/heads/locked", DenyDirectPush = true },
            new BranchProtection { Pattern = "refs/heads/rel/*", DenyDirectPush = true, AllowedPushGroupIds = ["grp_rel"] },
        ];
        permissions.SaveAcl(acl);

        using var service = new ServiceProcess(root);
        var baseUrl = $"http://127.0.0.1:{http}";
        var work = TestSupport.NewDataRoot();
        Ok(Git(work, "clone", $"http://alice:alice-pw@127.0.0.1:{http}/r.git", "a"));
        var a = Path.Combine(work, "a");
        Commit(a, "one");
        Commit(a, "two");
        Ok(Git(a, "push", "origin", "HEAD:main"));
        // bob reads with his password, then fetches with a read token.
        Ok(Git(work, "clone", $"http://bob:bob-pw@127.0.0.1:{http}/r.git", "b"));
        var b = Path.Combine(work, "b");
        Assert.Equal("two\none", Git(b, "log", "--format=%s").Stdout.Trim());
        Commit(a, "three");
        Ok(Git(a, "push", $"http://alice:{aliceWrite}@127.0.0.1:{http}/r.git", "HEAD:main"));
        Ok(Git(b, "fetch", $"http://bob:{bobRead}@127.0.0.1:{http}/r.git", "main"));
        Assert.Equal("three", Git(b, "log", "-1", "--format=%s", "FETCH_HEAD").Stdout.Trim());
        // bob has read only: the server refuses his push before Git sees it.
        Commit(b, "bob");
        Assert.Contains("403", Git(b, "push", "origin", "HEAD:main").Stderr);

        // The hook's rules, each refusal carrying its message to the pushing client.
        Ok(Git(a, "commit", "-q", "--amend", "-m", "rewritten"));
        var rejected = Git(a, "push", "-f", "origin", "HEAD:main");
        Assert.NotEqual(0, rejected.ExitCode);
        Assert.Contains("GitManager: non-fast-forward update to refs/heads/main is not allowed.", rejected.Stderr);
        Assert.Contains("GitManager: direct push to protected branch refs/heads/locked is not allowed.", Git(a, "push", "origin", "HEAD:refs/heads/locked").Stderr);
        Ok(Git(a, "push", "origin", "HEAD:refs/heads/rel/1"));
        Ok(Git(a, "tag", "v1", "HEAD~1"));
        Ok(Git(a, "push", "origin", "v1"));
        Ok(Git(a, "tag", "-f", "v1", "HEAD"));
        Assert.Contains("GitManager: updating existing tags is not allowed.", Git(a, "push", "-f", "origin", "v1").Stderr);
        Assert.Contains("GitManager: deleting tags is not allowed.", Git(a, "push", "origin", ":refs/tags/v1").Stderr);

        using var client = new HttpClient();
        async Task<HttpResponseMessage> Get(string path, string? user, string method = "GET")
        {
            var request = new HttpRequestMessage(new HttpMethod(method), baseUrl + path);
            if (user is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
            return await client.SendAsync(request);
        }
        Assert.Equal(HttpStatusCode.OK, (await Get("/healthz", null)).StatusCode);
        var noAuth = await Get("/r.git/info/refs?service=git-upload-pack", null);
        Assert.Equal(HttpStatusCode.Unauthorized, noAuth.StatusCode);
        Assert.Equal("Basic", noAuth.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/r.git/info/refs?service=git-upload-pack", "alice:wrong")).StatusCode);
        // A read token does not cover a push.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/r.git/info/refs?service=git-receive-pack", "bob:" + bobRead)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Get("/r.git/info/refs?service=git-receive-pack", "bob:bob-pw")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/missing.git/info/refs?service=git-upload-pack", "alice:alice-pw")).StatusCode);
        foreach (var (path, method) in new[] { ("/r.git/HEAD", "GET"), ("/r.git/info/refs?service=git-upload-pack", "POST"), ("/r.git/git-receive-pack", "GET") })
        {
            var bad = await Get(path, "alice:alice-pw", method);
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            Assert.Equal("Unsupported Git HTTP route.", await bad.Content.ReadAsStringAsync());
        }

        // Ctrl+C stops the service cleanly, and the start and stop are audited.
        Assert.Equal(0, service.Stop());
        var audit = string.Join("\n", Directory.GetFiles(Path.Combine(root, "logs"), "audit-*.jsonl").Select(File.ReadAllText));
        Assert.Contains("\"ServiceStarted\"", audit);
        Assert.Contains("\"ServiceStopped\"", audit);
    }

    [Fact]
    public void HttpsServesGitWithSelfSignedAndPfxCertificates()
    {
        var root = TestSupport.NewDataRoot();
        var port = TestSupport.FreePort();
        Setup(root, "--https-port", port.ToString());
        var url = $"https://alice:alice-pw@127.0.0.1:{port}/r.git";
        var work = TestSupport.NewDataRoot();
        using (new ServiceProcess(root))
        {
            Ok(Git(work, "-c", "http.sslVerify=false", "clone", url, "a"));
            var a = Path.Combine(work, "a");
            Commit(a, "one");
            Ok(Git(a, "-c", "http.sslVerify=false", "push", "origin", "HEAD:main"));
            Assert.Equal("CN=GitManager", ServedCertificate(port).Subject);
        }

        // A PFX made here, its password given on stdin and kept only in protected form.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=gitmanager-test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        var pfx = Path.Combine(work, "test.pfx");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "pfx-secret"));
        Ok(TestSupport.Run(root, "pfx-secret\n", "--set-listeners", "--https-port", port.ToString(), "--pfx-path", pfx, "--pfx-password-stdin"));
        Assert.DoesNotContain("pfx-secret", File.ReadAllText(Path.Combine(root, "config", "appsettings.json")));
        using (new ServiceProcess(root))
        {
            Assert.Equal(certificate.Thumbprint, ServedCertificate(port).Thumbprint);
            Ok(Git(work, "-c", "http.sslVerify=false", "clone", url.Replace("alice:alice-pw", "bob:bob-pw"), "b"));
            Assert.Equal("one", Git(Path.Combine(work, "b"), "log", "--format=%s").Stdout.Trim());
        }
    }

    /// <summary>
    /// The certificate the HTTPS listener presents, read through /healthz.
    /// </summary>
    private static X509Certificate2 ServedCertificate(int port)
    {
        X509Certificate2? served = null;
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => { served = new X509Certificate2(cert!); return true; } };
        using var client = new HttpClient(handler);
        Assert.Equal(HttpStatusCode.OK, client.GetAsync($"https://127.0.0.1:{port}/healthz").Result.StatusCode);
        return served!;
    }
}
