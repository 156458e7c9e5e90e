/*
 * Tests the service as a user runs it: `--service` in the console answering `--status` and every
 * IPC command of the management window, the service control commands through the sc.exe stand-in,
 * and the firewall commands through the netsh.exe stand-in, whose state files are read back.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using GitManager.Core;
using Xunit;

namespace GitManager.Tests;

public class ServiceIpcTests
{
    /// <summary>
    /// Turns HTTP on and sets both ports through the console. The optional env is passed to the
    /// process, such as the stub PATH in the service tests.
    /// </summary>
    private static RunResult SetListeners(string root, int httpPort, int httpsPort, IDictionary<string, string>? env = null)
        => TestSupport.Run(root, null, env, "--set-listeners", "--http-enabled", "true", "--http-port", httpPort.ToString(), "--https-port", httpsPort.ToString());

    private static JsonElement Status(string root, IDictionary<string, string>? env = null)
    {
        // --status prints JSON; all of stdout is parsed as one document, and a failing exit shows
        // stderr as the message.
        var result = TestSupport.Run(root, null, env, "--status");
        Assert.True(result.ExitCode == 0, result.Stderr);
        return JsonDocument.Parse(result.Stdout).RootElement;
    }

    /// <summary>
    /// The sc.exe and netsh.exe stand-ins found on PATH, with their state in a folder of this test.
    /// </summary>
    private static Dictionary<string, string> StubEnvironment(string state) => new()
    {
        ["PATH"] = TestSupport.StubsPath + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
        ["GITMANAGER_STUB_STATE"] = state,
    };

    /// <summary>
    /// Sends one IPC request to the service of the given data root, using a new client for each
    /// call.
    /// </summary>
    private static async Task<IpcResponse> Send(string root, string command, object? arguments)
        => await new IpcClient().SendAsync(command, arguments, root);

    [Fact]
    public async Task RunningServiceAnswersStatusAndEveryIpcCommand()
    {
        var root = TestSupport.NewDataRoot();
        // Two ports from FreePort, one per listener, so the service can bind both.
        int httpPort = TestSupport.FreePort(), httpsPort = TestSupport.FreePort();
        // The listener settings are written before the service starts, so the started service must
        // report these ports.
        Assert.Equal(0, SetListeners(root, httpPort, httpsPort).ExitCode);
        var store = new AtomicJsonStore(new GitManagerPaths(root));
        var users = new UserService(store);
        // ServiceProcess runs the service on this root until the block ends; the ports it reports
        // must equal the configured ones.
        using (var service = new ServiceProcess(root))
        {
            Assert.Equal(httpPort, service.Port("http"));
            Assert.Equal(httpsPort, service.Port("https"));
            // With the service up, --status reaches it, and its status section carries the
            // configured HTTPS port.
            var status = Status(root);
            Assert.True(status.GetProperty("serviceReachable").GetBoolean());
            Assert.Equal(httpsPort, status.GetProperty("serviceStatus").GetProperty("httpsPort").GetInt32());

            // UpdateUser with a name not yet stored creates the user, and the reply data is the
            // new user's id as a JSON string.
            var created = await Send(root, "UpdateUser", new UpdateUserArguments { Username = "alice", DisplayName = "Alice", Password = "pw-alice-1" });
            Assert.True(created.Success, created.Error);
            // Reply data arrives as a JsonElement, so typed values are read from it.
            var aliceId = ((JsonElement)created.Data!).GetString()!;
            Assert.Equal(aliceId, users.LoadUsers().Users.Single().Id);

            var token = await Send(root, "CreateToken", new CreateTokenArguments { Username = "alice", Name = "ci", Scopes = ["git:read"] });
            Assert.True(token.Success, token.Error);
            // The reply holds both the token id and the secret token; only the id is needed to
            // revoke.
            var tokenId = ((JsonElement)token.Data!).GetProperty("tokenId").GetString()!;
            Assert.False(string.IsNullOrEmpty(((JsonElement)token.Data!).GetProperty("token").GetString()));
            Assert.True((await Send(root, "RevokeToken", new RevokeTokenArguments { TokenId = tokenId })).Success);
            // Revoking sets RevokedAt on the stored record, read from tokens.json directly rather
            // than through IPC.
            Assert.NotNull(store.Load<TokensDocument>("tokens.json").Tokens.Single(x => x.Id == tokenId).RevokedAt);

            // The group lists alice by the id the service returned.
            var groups = new GroupsDocument { Groups = [new GitGroup { Id = "g1", Name = "devs", UserIds = [aliceId] }] };
            Assert.True((await Send(root, "UpdateGroups", new UpdateGroupsArguments { Groups = groups })).Success);
            Assert.Equal(aliceId, users.LoadGroups().Groups.Single().UserIds.Single());

            const string repo = "team/app.git";
            // The single ACL entry names group g1 as its subject with write permission on the
            // repository.
            var acl = new AclDocument { Repositories = [new RepositoryAcl { Repo = repo, Entries = [new AclEntry { SubjectType = "group", SubjectId = "g1", Permission = PermissionLevel.write }] }] };
            Assert.True((await Send(root, "UpdateAcl", new UpdateAclArguments { Acl = acl })).Success);
            Assert.Equal(PermissionLevel.write, new PermissionService(store).LoadAcl().Repositories.Single().Entries.Single().Permission);

            var createRepo = await Send(root, "CreateRepository", new CreateRepositoryArguments { Repo = repo });
            Assert.True(createRepo.Success, createRepo.Error);
            // The repository name holds a slash, so the created folder nests as team/app.git under
            // repos.
            var repoPath = Path.Combine(root, "repos", "team", "app.git");
            // One commit written straight into the bare repository, so the history has an entry.
            var commit = TestSupport.Git(repoPath, "commit-tree", "4b825dc642cb6eb9a060e54bf8d69288fbee4904", "-m", "first commit").Stdout.Trim();
            // update-ref points main at the new commit, making it the only entry in main's
            // history.
            Assert.Equal(0, TestSupport.Git(repoPath, "update-ref", "refs/heads/main", commit).ExitCode);
            var history = await Send(root, "GetCommitHistory", new CommitHistoryArguments { Repo = repo, Limit = 5 });
            Assert.True(history.Success, history.Error);
            // GetCommitHistory returns an array. With one commit and a limit of 5, exactly one
            // element comes back.
            Assert.Equal("first commit", ((JsonElement)history.Data!).EnumerateArray().Single().GetProperty("subject").GetString());

            var backup = await Send(root, "CreateBackup", new BackupArguments { Repo = repo });
            Assert.True(backup.Success, backup.Error);
            // The backup path comes back as a JSON string, and the file must exist.
            var backupPath = ((JsonElement)backup.Data!).GetString()!;
            Assert.True(File.Exists(backupPath));

            var logs = await Send(root, "QueryLogs", new QueryLogsArguments { Limit = 100 });
            Assert.True(logs.Success, logs.Error);
            // The audit events must include the service's own start and the repository creation
            // done over IPC.
            var events = ((JsonElement)logs.Data!).EnumerateArray().Select(x => x.GetProperty("event").GetString()).ToList();
            Assert.Contains("ServiceStarted", events);
            Assert.Contains("CreateRepository", events);

            // These replace or read the whole data, so the running service refuses them.
            var refused = new (string Command, object Arguments)[]
            {
                ("DeleteRepository", new DeleteRepositoryArguments { Repo = repo, Confirmation = repo }),
                ("RestoreBackup", new RestoreBackupArguments { BackupPath = backupPath, Repo = "team/copy.git" }),
                ("ExportServer", new ServerExportArguments { ExportPath = Path.Combine(root, "export.zip") }),
                ("ImportServer", new ServerImportArguments { ImportPath = backupPath, Overwrite = true }),
            };
            // Each command must fail with text telling the user to stop the service.
            foreach (var (command, arguments) in refused)
            {
                var reply = await Send(root, command, arguments);
                Assert.False(reply.Success, command);
                Assert.Contains("Stop the GitManager service", reply.Error);
            }
            // The refused delete left the repository in place.
            Assert.True(Directory.Exists(repoPath));

            Assert.True((await Send(root, "DeleteUser", new DeleteUserArguments { Username = "alice" })).Success);
            // DeleteUser empties users.json of its only user.
            Assert.Empty(users.LoadUsers().Users);
            // Back-to-back requests are each answered: the pipe must never be without a waiting
            // instance between two connections.
            for (var i = 0; i < 300; i++)
            {
                // Reboot is not a command the service knows. Each of the 300 iterations opens a
                // new connection through Send.
                var unknown = await Send(root, "Reboot", null);
                Assert.False(unknown.Success);
                Assert.Contains("Unknown IPC command", unknown.Error);
            }

            // A request that reaches this service's pipe but names another data root is refused.
            await using (var pipe = new NamedPipeClientStream(".", IpcServer.GetPipeName(Path.GetFullPath(root)), PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // Connects to the pipe name derived from the full path of this root, then sends
                // one JSON line that names a different data root.
                await pipe.ConnectAsync(3000);
                var request = JsonSerializer.Serialize(new { command = "GetServiceStatus", dataRoot = root + "-other" }) + "\n";
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(request));
                // The reply is read as a single line and deserialized with the program's JSON
                // options.
                var reply = JsonSerializer.Deserialize<IpcResponse>(await new StreamReader(pipe).ReadLineAsync() ?? "", JsonDefaults.Options)!;
                Assert.False(reply.Success);
                Assert.Contains("another data root", reply.Error);
            }

            // Stopping must end the service with exit code 0, and its output must report the stop.
            Assert.Equal(0, service.Stop());
            Assert.Contains("GitManager service stopped.", service.Output);
        }
        // Without a running service, --status still succeeds, reports the service as unreachable
        // and shows the configured HTTP port.
        var offline = Status(root);
        Assert.False(offline.GetProperty("serviceReachable").GetBoolean());
        Assert.Equal(httpPort, offline.GetProperty("serviceStatus").GetProperty("httpPort").GetInt32());
        // With no service listening, an IPC send ends in a TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => Send(root, "GetServiceStatus", null));
    }

    [Fact]
    public void ServiceInstallsStartsStopsAndUninstallsThroughScExe()
    {
        // The data root ends in a backslash, as D:\data\ may on Windows; the binPath must still
        // hand it to the service whole.
        var root = TestSupport.NewDataRoot() + "\\";
        var state = TestSupport.NewDataRoot();
        var env = StubEnvironment(state);
        int httpPort = TestSupport.FreePort(), httpsPort = TestSupport.FreePort();
        Assert.Equal(0, SetListeners(root, httpPort, httpsPort).ExitCode);
        var record = Path.Combine(state, "GitManagerService.service");
        try
        {
            var install = TestSupport.Run(root, null, env, "--install-service");
            Assert.True(install.ExitCode == 0, install.Stderr);
            var recorded = File.ReadAllText(record);
            // The data root ends in one backslash, and the recorded binPath has a second backslash
            // before the closing quote. Doubling it keeps the quote closing the argument, so the
            // service receives the root whole.
            Assert.Contains($"binPath=\"{TestSupport.ProgramPath}\" --service --data-root \"{root}\\\"", recorded);
            Assert.Contains("failure=reset= 86400", recorded);

            var start = TestSupport.Run(root, null, env, "--start-service");
            Assert.True(start.ExitCode == 0, start.Stderr);
            var reachable = false;
            // Polls up to 60 times, one second apart, with no wait before the first check. On
            // failure, the stub's service log becomes the message.
            for (var attempt = 0; attempt < 60 && !reachable; attempt++)
            {
                if (attempt > 0) Thread.Sleep(1000);
                reachable = Status(root, env).GetProperty("serviceReachable").GetBoolean();
            }
            Assert.True(reachable, File.ReadAllText(Path.Combine(state, "GitManagerService.log")));
            Assert.Equal(httpPort, Status(root, env).GetProperty("serviceStatus").GetProperty("httpPort").GetInt32());

            var stop = TestSupport.Run(root, null, env, "--stop-service");
            Assert.True(stop.ExitCode == 0, stop.Stderr);
            Assert.Contains("GitManager service stopped.", File.ReadAllText(Path.Combine(state, "GitManagerService.log")));
            Assert.False(Status(root, env).GetProperty("serviceReachable").GetBoolean());
            // A second stop fails with exit code 1 once the service is no longer running.
            Assert.Equal(1, TestSupport.Run(root, null, env, "--stop-service").ExitCode);

            var uninstall = TestSupport.Run(root, null, env, "--uninstall-service");
            Assert.True(uninstall.ExitCode == 0, uninstall.Stderr);
            Assert.False(File.Exists(record));
            // Uninstalling a service that is already gone counts as done; starting it fails.
            Assert.Equal(0, TestSupport.Run(root, null, env, "--uninstall-service").ExitCode);
            Assert.Equal(1, TestSupport.Run(root, null, env, "--start-service").ExitCode);
        }
        finally
        {
            // A failed assertion must not leave the service running in the background.
            TestSupport.Run(root, null, env, "--stop-service");
        }
    }

    [Fact]
    public void FirewallRulesFollowTheEnabledListeners()
    {
        var root = TestSupport.NewDataRoot();
        var state = TestSupport.NewDataRoot();
        var env = StubEnvironment(state);
        var rules = Path.Combine(state, "firewall-rules.tsv");
        string[] Rules() => File.ReadAllLines(rules);
        // Fixed ports are enough here because only the rule text is checked.
        Assert.Equal(0, SetListeners(root, 8080, 8443).ExitCode);

        // A second add replaces the rules instead of stacking duplicates.
        for (var i = 0; i < 2; i++)
        {
            var add = TestSupport.Run(root, null, env, "--add-firewall-rules");
            Assert.True(add.ExitCode == 0, add.Stderr);
        }
        // Each enabled listener gives one tab-separated line of name, direction, action, protocol
        // and port; two adds still leave exactly two lines.
        Assert.Equal(new[] { "name=GitManager HTTP\tdir=in\taction=allow\tprotocol=TCP\tlocalport=8080", "name=GitManager HTTPS\tdir=in\taction=allow\tprotocol=TCP\tlocalport=8443" }, Rules());

        // A disabled listener loses its rule and a changed port is followed.
        Assert.Equal(0, TestSupport.Run(root, null, "--set-listeners", "--http-enabled", "false", "--https-port", "9443").ExitCode);
        Assert.Equal(0, TestSupport.Run(root, null, env, "--add-firewall-rules").ExitCode);
        Assert.Equal(new[] { "name=GitManager HTTPS\tdir=in\taction=allow\tprotocol=TCP\tlocalport=9443" }, Rules());

        // Removal succeeds even when a rule is already gone.
        for (var i = 0; i < 2; i++)
            Assert.Equal(0, TestSupport.Run(root, null, env, "--remove-firewall-rules").ExitCode);
        // After removal, the rules file still exists but holds no lines.
        Assert.Empty(Rules());
    }
}
