/*
 * Repositories and backups through the console commands: one flow from creating a repository and
 * pushing to it, through backup, delete, restore, rename, fsck and gc, to a server export imported
 * into a second data root. Then the rules those jobs rest on: repository names, the
 * delete confirmation, restore over an existing repository, backup retention and hashes, the
 * import manifest and the token reset on import.
 */
using System.IO.Compression;
using GitManager.Core;
using Xunit;

namespace GitManager.Tests;

public class RepositoryBackupTests
{
    /// <summary>
    /// Runs the console program on the given data root, with optional standard input, and fails the
    /// test unless the exit code is zero. The failure message joins the arguments and appends the
    /// captured standard error, so a broken step names itself.
    /// </summary>
    private static RunResult Ok(string root, string? stdin, params string[] args)
    {
        var result = TestSupport.Run(root, stdin, args);
        Assert.True(result.ExitCode == 0, string.Join(" ", args) + ": " + result.Stderr);
        return result;
    }

    /// <summary>
    /// Builds a new JSON store over the paths of the given data root. The tests use it to read and
    /// change the documents the console commands keep.
    /// </summary>
    private static AtomicJsonStore Store(string root) => new(new GitManagerPaths(root));

    /// <summary>
    /// The file:// push runs the pre-receive hook locally, so the hook learns the pushing user and
    /// data root from the environment, as the HTTP server would set them.
    /// </summary>
    private static RunResult GitAs(string root, string cwd, params string[] args)
    {
        // Copies the shared git environment and adds the pushing user and the data root. Because
        // the copy is a new dictionary, TestSupport.GitEnvironment itself stays unchanged for
        // other callers.
        var env = new Dictionary<string, string>(TestSupport.GitEnvironment) { ["GITMANAGER_USER"] = "U", ["GITMANAGER_DATA_ROOT"] = root };
        return TestSupport.RunProcess("git", args, null, env, cwd);
    }

    private static void SetRetention(string root, int count)
    {
        // Loads appsettings.json, changes only the per-repository backup retention and saves the
        // whole document back, so the other settings keep their loaded values.
        var store = Store(root);
        var settings = store.Load<AppSettings>("appsettings.json");
        settings.Backup.RetentionPerRepository = count;
        store.Save("appsettings.json", settings);
    }

    /// <summary>
    /// A data root with user U granted write on R.git and two commits pushed to its main branch.
    /// </summary>
    private static string RepoWithTwoCommits()
    {
        var root = TestSupport.NewDataRoot();
        Ok(root, null, "--create-repo", "--repo", "R.git");
        // The password reaches the command on standard input, ended by a newline, because of
        // --password-stdin.
        Ok(root, "pass\n", "--create-user", "--username", "U", "--password-stdin");
        // The grant comes after both the repository and the user it names exist.
        Ok(root, null, "--grant", "--repo", "R.git", "--username", "U", "--permission", "write");
        var work = Path.Combine(root, "work");
        TestSupport.Git(root, "clone", "file://" + Path.Combine(root, "repos", "R.git"), work);
        // Switches to main before the first commit, so both commits land on the branch that the
        // push and the Log helper name.
        TestSupport.Git(work, "checkout", "-b", "main");
        foreach (var name in new[] { "one", "two" })
        {
            File.WriteAllText(Path.Combine(work, name + ".txt"), name);
            TestSupport.Git(work, "add", ".");
            TestSupport.Git(work, "commit", "-m", name);
        }
        // Pushes through GitAs so the pre-receive hook sees user U, who holds write from the grant
        // above. The assertion prints stderr, where git reports a rejected push.
        var push = GitAs(root, work, "push", "origin", "main");
        Assert.True(push.ExitCode == 0, push.Stderr);
        return root;
    }

    /// <summary>
    /// Lists the commit subjects of main in git log order, newest first, and drops the empty entry
    /// left by the trailing newline. Two commits "one" then "two" give { "two", "one" }.
    /// </summary>
    private static string[] Log(string repoPath) => TestSupport.Git(repoPath, "log", "--format=%s", "main").Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void RepositoryFlowFromCreateToImport()
    {
        var root = RepoWithTwoCommits();
        var repo = Path.Combine(root, "repos", "R.git");
        // The bare repository's HEAD must name main, the branch pushed above.
        Assert.Equal("ref: refs/heads/main", File.ReadAllText(Path.Combine(repo, "HEAD")).Trim());
        var hook = Path.Combine(repo, "hooks", "pre-receive");
        // The hook calls the program back with the hook name and the quoted repository name. The
        // same text is checked again after restore, rename and import.
        Assert.Contains("--hook pre-receive --repo \"R.git\"", File.ReadAllText(hook));
        // The execute bit is checked only off Windows, because git there runs a hook only when it
        // is executable.
        Assert.True(OperatingSystem.IsWindows() || File.GetUnixFileMode(hook).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal(new[] { "two", "one" }, Log(repo));

        // The backup command prints the archive path on standard output, and the archive must sit
        // directly in the backups folder of the data root.
        var zip = Ok(root, null, "--backup-repo", "--repo", "R.git").Stdout.Trim();
        Assert.Equal(Path.Combine(root, "backups"), Path.GetDirectoryName(zip));
        var record = Assert.Single(Store(root).Load<BackupsDocument>("backups.json").Backups);
        // The single record in backups.json must name the repository, the same path and the
        // archive's size on disk; the tuple compares all three in one assertion.
        Assert.Equal(("R.git", zip, new FileInfo(zip).Length), (record.Repo, record.Path, record.SizeBytes));

        // The confirmation repeats the repository name exactly. DeleteAndRestoreGuardTheRepository
        // shows that a mismatch is refused.
        Ok(root, null, "--delete-repo", "--repo", "R.git", "--confirm", "R.git");
        Assert.False(Directory.Exists(repo));
        Ok(root, null, "--restore-backup", "--backup-path", zip, "--repo", "R.git");
        Assert.Equal(new[] { "two", "one" }, Log(repo));
        Assert.True(File.Exists(hook));
        // Restoring stamps RestoredAt on the existing record; Single shows that no second record
        // was added.
        Assert.NotNull(Store(root).Load<BackupsDocument>("backups.json").Backups.Single().RestoredAt);

        // Renaming moves the folder, updates the entry in acl.json and rewrites the hook so it
        // passes the new name.
        Ok(root, null, "--rename-repo", "--repo", "R.git", "--new-repo", "S.git");
        var renamed = Path.Combine(root, "repos", "S.git");
        Assert.False(Directory.Exists(repo));
        Assert.Equal("S.git", Store(root).Load<AclDocument>("acl.json").Repositories.Single().Repo);
        Assert.Contains("--repo \"S.git\"", File.ReadAllText(Path.Combine(renamed, "hooks", "pre-receive")));
        // fsck and gc only have to exit with zero. The log check afterwards shows that the history
        // survived gc.
        Ok(root, null, "--fsck", "--repo", "S.git");
        Ok(root, null, "--gc", "--repo", "S.git");
        Assert.Equal(new[] { "two", "one" }, Log(renamed));

        var export = Path.Combine(root, "server.zip");
        // The export command echoes the export path. With --include-logs, the archive must hold at
        // least one entry under logs/ whose name starts with audit-.
        Assert.Equal(export, Ok(root, null, "--export-server", "--export-path", export, "--include-logs").Stdout.Trim());
        using (var archive = ZipFile.OpenRead(export))
            Assert.Contains(archive.Entries, x => x.FullName.StartsWith("logs/audit-"));

        // A separate data root receives the import, so anything found there came through the
        // archive.
        var second = TestSupport.NewDataRoot();
        Ok(second, null, "--import-server", "--import-path", export);
        Assert.Equal(new[] { "two", "one" }, Log(Path.Combine(second, "repos", "S.git")));
        Assert.Contains("--repo \"S.git\"", File.ReadAllText(Path.Combine(second, "repos", "S.git", "hooks", "pre-receive")));
        Assert.Equal("U", Store(second).Load<UsersDocument>("users.json").Users.Single().Username);
        var imported = Store(second).Load<BackupsDocument>("backups.json").Backups.Single();
        // Imported backup records are moved onto the new root: they keep the file name but point
        // into the second root's backups folder, where the file must exist.
        Assert.Equal(Path.Combine(second, "backups", Path.GetFileName(zip)), imported.Path);
        Assert.True(File.Exists(imported.Path));
    }

    [Theory]
    [InlineData("../x.git", "Repository name may only contain")]
    [InlineData("a", "Repository name must end in .git")]
    public void BadRepositoryNamesAreRefused(string name, string message)
    {
        var root = TestSupport.NewDataRoot();
        // Uses Run rather than Ok, because a failing exit is the expected outcome.
        var result = TestSupport.Run(root, null, "--create-repo", "--repo", name);
        Assert.Equal(1, result.ExitCode);
        // Only the start of stderr is compared, so a message may add details after this prefix
        // without breaking the test.
        Assert.StartsWith(message, result.Stderr.Trim());
        // "../x.git" would resolve to x.git at the data root, one level above repos. Checking both
        // places shows nothing was created inside or outside repos.
        Assert.False(Directory.Exists(Path.Combine(root, "x.git")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, "repos")));
    }

    [Fact]
    public void DeleteAndRestoreGuardTheRepository()
    {
        var root = RepoWithTwoCommits();
        var repo = Path.Combine(root, "repos", "R.git");
        // "r.git" differs from "R.git" only in case, so the confirmation is compared
        // case-sensitively and the repository must survive.
        var wrong = TestSupport.Run(root, null, "--delete-repo", "--repo", "R.git", "--confirm", "r.git");
        Assert.Equal((1, "Repository deletion requires an exact confirmation value."), (wrong.ExitCode, wrong.Stderr.Trim()));
        Assert.True(Directory.Exists(repo));

        // With a retention of one, the second backup prunes the first, file and record, and
        // leaves the archive of R.git_old.git, whose file name starts with "R.git_" too.
        SetRetention(root, 1);
        // R.git_old.git is created without commits; its backup must still succeed and stay
        // untouched by the R.git pruning.
        Ok(root, null, "--create-repo", "--repo", "R.git_old.git");
        var other = Ok(root, null, "--backup-repo", "--repo", "R.git_old.git").Stdout.Trim();
        Ok(root, null, "--backup-repo", "--repo", "R.git");
        // Keeps the two R.git backups more than a second apart in time.
        Thread.Sleep(1100);
        var zip = Ok(root, null, "--backup-repo", "--repo", "R.git").Stdout.Trim();
        // Both the backups folder and backups.json must hold exactly the other repository's
        // archive and the newest R.git archive. Ordering both sides makes the check independent of
        // listing order.
        Assert.Equal(new[] { other, zip }.Order(), Directory.GetFiles(Path.Combine(root, "backups")).Order());
        Assert.Equal(new[] { other, zip }.Order(), Store(root).Load<BackupsDocument>("backups.json").Backups.Select(x => x.Path).Order());

        // Without --overwrite, restoring onto the existing R.git fails with exit code 1 and
        // exactly this message.
        var exists = TestSupport.Run(root, null, "--restore-backup", "--backup-path", zip, "--repo", "R.git");
        Assert.Equal((1, "Target repository already exists. Use overwrite to replace it."), (exists.ExitCode, exists.Stderr.Trim()));

        // New commits, then an overwrite restore brings the repository back to the backup.
        var work = Path.Combine(root, "work");
        // work is the clone made by RepoWithTwoCommits, still on main.
        File.WriteAllText(Path.Combine(work, "three.txt"), "three");
        TestSupport.Git(work, "add", ".");
        TestSupport.Git(work, "commit", "-m", "three");
        // This push goes through the hook as U and adds the third commit, which the overwrite
        // restore must then remove.
        Assert.Equal(0, GitAs(root, work, "push", "origin", "main").ExitCode);
        Ok(root, null, "--restore-backup", "--backup-path", zip, "--repo", "R.git", "--overwrite", "true");
        Assert.Equal(new[] { "two", "one" }, Log(repo));

        // An archive changed after it was recorded no longer matches backups.json.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
            using (var writer = new StreamWriter(archive.CreateEntry("extra.txt").Open())) writer.Write("x");
        // The added entry changes the archive's bytes. T.git is a new name, so the existence check
        // cannot be what stops this restore, and no T.git may appear.
        var tampered = TestSupport.Run(root, null, "--restore-backup", "--backup-path", zip, "--repo", "T.git");
        Assert.Equal((1, "Backup SHA256 or size does not match backups.json."), (tampered.ExitCode, tampered.Stderr.Trim()));
        Assert.False(Directory.Exists(Path.Combine(root, "repos", "T.git")));
    }

    [Fact]
    public void ImportChecksManifestAndResetsTokensUnlessKept()
    {
        var root = TestSupport.NewDataRoot();
        Ok(root, null, "--create-repo", "--repo", "R.git");
        Ok(root, "pass\n", "--create-user", "--username", "U", "--password-stdin");
        // Creates a token for U, so the export carries one whose state after import is checked
        // below.
        Ok(root, null, "--create-token", "--username", "U");
        var export = Path.Combine(root, "server.zip");
        Ok(root, null, "--export-server", "--export-path", export);

        var extra = Path.Combine(root, "extra.zip");
        // Copies the export so the original stays intact for the valid imports below.
        File.Copy(export, extra);
        using (var archive = ZipFile.Open(extra, ZipArchiveMode.Update))
            using (var writer = new StreamWriter(archive.CreateEntry("repos/R.git/extra").Open())) writer.Write("x");
        var second = TestSupport.NewDataRoot();
        var bad = TestSupport.Run(second, null, "--import-server", "--import-path", extra);
        Assert.Equal((1, "Server export manifest does not exactly cover the archive contents."), (bad.ExitCode, bad.Stderr.Trim()));
        // A refused import leaves the second root without the repository and without
        // config/users.json.
        Assert.False(Directory.Exists(Path.Combine(second, "repos", "R.git")));
        Assert.False(File.Exists(Path.Combine(second, "config", "users.json")));

        Ok(second, null, "--import-server", "--import-path", export);
        // A default import keeps the token record but disables it.
        Assert.False(Store(second).Load<TokensDocument>("tokens.json").Tokens.Single().Enabled);
        // A second import onto a root that already has configuration fails unless overwrite is
        // given.
        var again = TestSupport.Run(second, null, "--import-server", "--import-path", export);
        Assert.Equal((1, "Configuration already exists. Use overwrite to import."), (again.ExitCode, again.Stderr.Trim()));
        // --overwrite true with --keep-tokens imports again and keeps the token as exported:
        // enabled and not revoked.
        Ok(second, null, "--import-server", "--import-path", export, "--overwrite", "true", "--keep-tokens");
        var token = Store(second).Load<TokensDocument>("tokens.json").Tokens.Single();
        Assert.True(token.Enabled);
        Assert.Null(token.RevokedAt);
        Assert.True(Directory.Exists(Path.Combine(second, "repos", "R.git")));
    }
}
