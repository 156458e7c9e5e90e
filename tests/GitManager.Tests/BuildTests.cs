/*
 * The runtime checks through the built program, the exit code and audit record of an unknown
 * command, and the settings rules every job rests on: validation, migration of a file without a
 * version, and the store's load, save, update and batch save.
 */
using System.Text.Json;
using GitManager.Core;
using Xunit;

namespace GitManager.Tests;

public class BuildTests
{
    [Fact]
    public async Task GitCheckAndSelfTestReportReadyRuntime()
    {
        var root = TestSupport.NewDataRoot();
        // --git-check prints a RuntimeStatus as JSON on standard output.
        var check = TestSupport.Run(root, null, "--git-check");
        Assert.Equal(0, check.ExitCode);
        var status = JsonSerializer.Deserialize<RuntimeStatus>(check.Stdout, JsonDefaults.Options)!;
        Assert.True(status.Ready);
        Assert.True(File.Exists(status.GitExecutable));
        Assert.StartsWith("git version", status.Version);
        Assert.Equal(0, TestSupport.Run(root, null, "--self-test").ExitCode);

        // A configured Git stays in use after the setup wizard's search finds the installed one.
        var link = Path.Combine(root, "configured-git");
        // The symbolic link gives a configured path that differs from the detected executable but
        // points at the same Git.
        File.CreateSymbolicLink(link, status.GitExecutable);
        var store = new AtomicJsonStore(new GitManagerPaths(root));
        store.Save("appsettings.json", new AppSettings { GitExecutablePath = link });
        var manager = new GitRuntimeManager(new GitManagerPaths(root));
        // The configured link is returned both before and after detection, while detection itself
        // reports the real executable.
        Assert.Equal(link, await manager.GetGitExecutableAsync());
        Assert.Equal(status.GitExecutable, (await manager.DetectInstalledRuntimeAsync()).GitExecutable);
        Assert.Equal(link, await manager.GetGitExecutableAsync());
    }

    [Fact]
    public void UnknownCommandExits64WithAuditRecord()
    {
        var root = TestSupport.NewDataRoot();
        // An unknown command exits with 64 and leaves exactly one audit record, with event unknown
        // and result error.
        Assert.Equal(64, TestSupport.Run(root, null, "--no-such-command").ExitCode);
        var entry = Assert.Single(new AuditLogger(Path.Combine(root, "logs")).Query());
        Assert.Equal(("Management", "unknown", "error"), (entry.Source, entry.Event, entry.Result));

        // Redaction removes the secret that follows a keyword, not just the keyword.
        var logger = new AuditLogger(Path.Combine(root, "logs"));
        // The exception message carries a password value and a Basic credential, and neither value
        // may survive in the stored exception text.
        logger.Write("Management", "x", "error", exception: new InvalidOperationException("clone failed: password=hunter2 Authorization: Basic dTpw"));
        var detail = logger.Query(limit: 1).Single().Exception!;
        Assert.DoesNotContain("hunter2", detail);
        Assert.DoesNotContain("dTpw", detail);
    }

    [Fact]
    public void SettingsValidationRejectsUnsafeValues()
    {
        var store = new AtomicJsonStore(new GitManagerPaths(TestSupport.NewDataRoot()));
        // The defaults themselves must pass, or no data root could ever be loaded.
        store.Save("appsettings.json", new AppSettings());
        // Each change breaks one rule on otherwise default settings: a port out of range, zero
        // concurrency, an unparsable address, an unknown certificate mode, HTTP enabled outside
        // development mode, HTTPS port zero, development mode off with the remaining defaults, and
        // an unknown schema version.
        var invalid = new Action<AppSettings>[]
        {
            s => s.Http.Port = 70000,
            s => s.Http.MaxConcurrentRequests = 0,
            s => s.Https.ListenAddress = "not-an-address",
            s => s.Https.CertificateMode = "acme",
            s => { s.DevelopmentMode = false; s.Http.Enabled = true; s.Https.CertificateMode = "pfx"; },
            s => { s.DevelopmentMode = false; s.Https.Port = 0; s.Https.CertificateMode = "pfx"; },
            s => s.DevelopmentMode = false,
            s => s.SchemaVersion = 2,
        };
        // Each case starts from fresh defaults, so only one change is in effect when Save throws.
        foreach (var change in invalid)
        {
            var settings = new AppSettings();
            change(settings);
            Assert.Throws<InvalidDataException>(() => store.Save("appsettings.json", settings));
        }
        // A bad branch name and a file name that leaves the config folder throw ArgumentException
        // instead.
        Assert.Throws<ArgumentException>(() => store.Save("appsettings.json", new AppSettings { DefaultBranch = "bad..branch" }));
        Assert.Throws<ArgumentException>(() => store.Save("../appsettings.json", new AppSettings()));
    }

    [Fact]
    public void LoadMigratesUnversionedFilesAndRefusesUnknownVersions()
    {
        var paths = new GitManagerPaths(TestSupport.NewDataRoot());
        var store = new AtomicJsonStore(paths);
        var file = Path.Combine(paths.ConfigRoot, "appsettings.json");
        // A file with no schemaVersion loads with its values and is rewritten with schemaVersion
        // 1.
        File.WriteAllText(file, """{"defaultBranch":"trunk"}""");
        Assert.Equal("trunk", store.Load<AppSettings>("appsettings.json").DefaultBranch);
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("schemaVersion").GetInt32());
        // Both version 2 and a version written as a string are refused on load.
        File.WriteAllText(file, """{"schemaVersion":2}""");
        Assert.Throws<InvalidDataException>(() => store.Load<AppSettings>("appsettings.json"));
        File.WriteAllText(file, """{"schemaVersion":"1"}""");
        Assert.Throws<InvalidDataException>(() => store.Load<AppSettings>("appsettings.json"));
    }

    [Fact]
    public void UpdateAndSaveManyLeaveFilesUnchangedOnFailure()
    {
        var paths = new GitManagerPaths(TestSupport.NewDataRoot());
        var store = new AtomicJsonStore(paths);
        // Update loads the document, applies the function, and saves what the function returns.
        store.Update<GroupsDocument>("groups.json", g => { g.Groups.Add(new GitGroup { Id = "g1", Name = "dev" }); return g; });
        Assert.Equal("dev", Assert.Single(store.Load<GroupsDocument>("groups.json").Groups).Name);
        var before = File.ReadAllText(Path.Combine(paths.ConfigRoot, "groups.json"));
        // A null result from Update and a batch with one invalid document both throw. Afterwards
        // groups.json still has its earlier text and users.json was never created, so a failing
        // SaveMany writes none of its files.
        Assert.Throws<InvalidDataException>(() => store.Update<GroupsDocument>("groups.json", _ => null!));
        Assert.Throws<InvalidDataException>(() => store.SaveMany(("groups.json", new GroupsDocument()), ("users.json", new UsersDocument { SchemaVersion = 3 })));
        Assert.Equal(before, File.ReadAllText(Path.Combine(paths.ConfigRoot, "groups.json")));
        Assert.False(File.Exists(Path.Combine(paths.ConfigRoot, "users.json")));
        // A valid batch writes both files, replacing groups.json with the empty document.
        store.SaveMany(("groups.json", new GroupsDocument()), ("users.json", new UsersDocument()));
        Assert.Empty(store.Load<GroupsDocument>("groups.json").Groups);
    }
}
