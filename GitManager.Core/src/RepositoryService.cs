/*
 * Manages bare Git repositories under one root: listing, creating, deleting, renaming, fsck, gc,
 * commit history and pre-receive hook installation. Every named operation validates the name and
 * resolves it under the root through GitRepositoryPath before touching the disk. Creation,
 * deletion and rename call ServiceActivityGuard.EnsureStopped first, unless creation passes
 * allowActiveService. Git runs through ProcessUtil with the executable from GitRuntimeManager.
 * Creation and rename both finish by rewriting the hook, and rename restores the directory, ACL
 * and hook if a later step throws.
 */
using System.Text.Json;
using System.IO;
using System.Text;

namespace GitManager.Core;

public class RepositoryService
{
    private readonly GitManagerPaths _paths;
    private readonly GitRuntimeManager _runtime;

    public RepositoryService(GitManagerPaths paths, GitRuntimeManager runtime)
    {
        _paths = paths;
        _runtime = runtime;
        Directory.CreateDirectory(_paths.RepositoryRoot);
    }

    public IReadOnlyList<string> ListRepositories()
    {
        if (!Directory.Exists(_paths.RepositoryRoot)) return Array.Empty<string>();
        // A directory ending in .git at any depth counts only if it holds a HEAD file. Names come
        // back relative to the root with forward slashes, for example group/app.git, sorted
        // case-insensitively.
        return Directory.EnumerateDirectories(_paths.RepositoryRoot, "*.git", SearchOption.AllDirectories)
            .Where(x => File.Exists(Path.Combine(x, "HEAD")))
            .Select(x => Path.GetRelativePath(_paths.RepositoryRoot, x).Replace(Path.DirectorySeparatorChar, '/'))
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task CreateBareAsync(string repo, string defaultBranch, CancellationToken cancellationToken = default, bool allowActiveService = false)
    {
        GitRepositoryPath.ValidateRepoName(repo);
        GitRepositoryPath.ValidateBranchName(defaultBranch);
        if (!allowActiveService)
            ServiceActivityGuard.EnsureStopped(_paths);
        var path = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo);
        if (Directory.Exists(path)) throw new InvalidOperationException("Repository already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // QuoteArg quotes both the branch and the path, so a path with spaces stays one argument
        // to git init.
        await ProcessUtil.RunCheckedAsync(await _runtime.GetGitExecutableAsync(cancellationToken), "init --bare --shared --initial-branch=" + QuoteArg(defaultBranch) + " " + QuoteArg(path), cancellationToken: cancellationToken);
        // The hook is written only after init succeeds, because RunCheckedAsync throws on a
        // nonzero exit.
        await SyncHookAsync(repo, cancellationToken);
    }

    public void DeleteRepository(string repo, string confirmation)
    {
        ServiceActivityGuard.EnsureStopped(_paths);
        GitRepositoryPath.ValidateRepoName(repo);
        // The confirmation must match the name exactly, including case, before anything is
        // deleted.
        if (!repo.Equals(confirmation, StringComparison.Ordinal)) throw new InvalidOperationException("Repository deletion requires an exact confirmation value.");
        var path = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo);
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Repository does not exist.");
        Directory.Delete(path, recursive: true);
    }

    public void RenameRepository(string oldRepo, string newRepo)
    {
        ServiceActivityGuard.EnsureStopped(_paths);
        GitRepositoryPath.ValidateRepoName(oldRepo);
        GitRepositoryPath.ValidateRepoName(newRepo);
        var oldPath = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, oldRepo);
        var newPath = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, newRepo);
        if (!Directory.Exists(oldPath)) throw new DirectoryNotFoundException("Repository does not exist.");
        if (Directory.Exists(newPath)) throw new InvalidOperationException("Target repository already exists.");
        var store = new AtomicJsonStore(_paths);
        // Serializing and deserializing the loaded ACL produces a separate object graph. The
        // snapshot therefore stays unchanged when SyncAclRepositoryName loads, edits and saves
        // acl.json.
        var previousAcl = JsonSerializer.Deserialize<AclDocument>(JsonSerializer.Serialize(store.Load<AclDocument>("acl.json"), JsonDefaults.Options), JsonDefaults.Options)
            ?? throw new InvalidDataException("Unable to snapshot ACL configuration.");
        var hookPath = Path.Combine(oldPath, "hooks", "pre-receive");
        // The hook is read from the old location before the move. A null snapshot means no hook
        // existed, and rollback then deletes any hook that SyncHookAsync created.
        byte[]? previousHook = File.Exists(hookPath) ? File.ReadAllBytes(hookPath) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
        Directory.Move(oldPath, newPath);
        try
        {
            SyncAclRepositoryName(oldRepo, newRepo);
            SyncHookAsync(newRepo).GetAwaiter().GetResult();
        }
        catch
        {
            // Each rollback step swallows its own failure so the later steps still run. The
            // directory moves back only if the new path exists and the old one is free. hookPath
            // lies under oldPath, so hook restoration applies to the directory after it has moved
            // back.
            try { if (Directory.Exists(newPath) && !Directory.Exists(oldPath)) Directory.Move(newPath, oldPath); } catch { }
            try { store.Save("acl.json", previousAcl); } catch { }
            try
            {
                if (previousHook is null)
                {
                    if (File.Exists(hookPath)) File.Delete(hookPath);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(hookPath)!);
                    File.WriteAllBytes(hookPath, previousHook);
                }
            }
            catch { }
            // The original exception is rethrown after the best-effort restore.
            throw;
        }
    }

    private void SyncAclRepositoryName(string oldRepo, string newRepo)
    {
        var store = new AtomicJsonStore(_paths);
        var acl = store.Load<AclDocument>("acl.json");
        // Only the first entry matching the old name case-insensitively is renamed. When none
        // matches, acl.json is not rewritten.
        var existing = acl.Repositories.FirstOrDefault(x => x.Repo.Equals(oldRepo, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.Repo = newRepo;
            store.Save("acl.json", acl);
        }
    }

    public async Task<string> FsckAsync(string repo, CancellationToken cancellationToken = default)
    {
        GitRepositoryPath.ValidateRepoName(repo);
        var repoPath = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo);
        var (code, stdout, stderr) = await ProcessUtil.RunAsync(await _runtime.GetGitExecutableAsync(cancellationToken), "fsck --full", repoPath, cancellationToken: cancellationToken);
        // A nonzero exit surfaces only stderr as the message. On success both streams are
        // returned, stdout first.
        if (code != 0) throw new InvalidOperationException(stderr);
        return stdout + stderr;
    }

    public async Task<string> GcAsync(string repo, CancellationToken cancellationToken = default)
    {
        GitRepositoryPath.ValidateRepoName(repo);
        var repoPath = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo);
        var (code, stdout, stderr) = await ProcessUtil.RunAsync(await _runtime.GetGitExecutableAsync(cancellationToken), "gc", repoPath, cancellationToken: cancellationToken);
        if (code != 0) throw new InvalidOperationException(stderr);
        return stdout + stderr;
    }

    public async Task<IReadOnlyList<GitCommitRecord>> GetCommitHistoryAsync(string repo, int limit = 50, CancellationToken cancellationToken = default)
    {
        GitRepositoryPath.ValidateRepoName(repo);
        // An out-of-range limit is rejected rather than clamped.
        if (limit is < 1 or > 200) throw new ArgumentOutOfRangeException(nameof(limit), "Commit history limit must be between 1 and 200.");
        var repoPath = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo);
        if (!Directory.Exists(repoPath) || !File.Exists(Path.Combine(repoPath, "HEAD")))
            throw new DirectoryNotFoundException("Repository does not exist.");
        // The git commands below name the repository through --git-dir and run from the repository
        // root, not from inside the repository.
        var git = await _runtime.GetGitExecutableAsync(cancellationToken);
        // A freshly initialized repository has HEAD but no commit object yet.
        var heads = await ProcessUtil.RunAsync(
            git,
            "--git-dir=" + QuoteArg(repoPath) + " rev-list --all --max-count=1",
            _paths.RepositoryRoot,
            cancellationToken: cancellationToken);
        if (heads.ExitCode != 0)
            throw new InvalidOperationException("Unable to inspect repository history: " + heads.stderr.Trim());
        // Empty rev-list output means no reachable commit, so an empty list is returned without
        // running git log.
        if (string.IsNullOrWhiteSpace(heads.stdout)) return Array.Empty<GitCommitRecord>();

        // %x1f separates hash, author name, email, strict ISO author date and subject, and %x1e
        // ends each commit, so fields split on control characters rather than on spaces or commas.
        const string format = "%H%x1f%an%x1f%ae%x1f%aI%x1f%s%x1e";
        var args = $"--no-pager --git-dir={QuoteArg(repoPath)} log --all --max-count={limit} --date=iso-strict --format={QuoteArg(format)}";
        var (code, stdout, stderr) = await ProcessUtil.RunAsync(git, args, _paths.RepositoryRoot, cancellationToken: cancellationToken);
        if (code != 0)
        {
            var detail = string.Join(Environment.NewLine, new[] { stdout, stderr }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            throw new InvalidOperationException("Unable to read repository history: " + detail);
        }
        var records = new List<GitCommitRecord>();
        foreach (var raw in stdout.Split('\u001E', StringSplitOptions.RemoveEmptyEntries))
        {
            // Git prints a newline after each formatted commit, so every chunk after the first
            // starts with one. Trimming CR and LF removes it before the fields are split.
            var parts = raw.Trim('\r', '\n').Split('\u001F');
            // A chunk that does not give exactly five fields, or whose date fails to parse, is
            // dropped silently, so fewer than limit records can come back.
            if (parts.Length == 5 && DateTimeOffset.TryParse(parts[3], out var timestamp))
                records.Add(new GitCommitRecord(parts[0], parts[1], parts[2], timestamp, parts[4]));
        }
        return records;
    }

    public virtual async Task SyncHookAsync(string repo, CancellationToken cancellationToken = default)
    {
        // No name validation happens here; both callers in this class validate first.
        var hookDirectory = Path.Combine(GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo), "hooks");
        Directory.CreateDirectory(hookDirectory);

        // Line endings must remain LF even when the hook is generated on
        // Windows and run by Git for Windows/Cygwin.
        var exe = Environment.GetEnvironmentVariable("GITMANAGER_HOOK_EXE") ?? Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GitManager.exe");
        var configuredHookCommand = Environment.GetEnvironmentVariable("GITMANAGER_HOOK_COMMAND");
        // GITMANAGER_HOOK_COMMAND, when set, replaces the whole command. Otherwise the executable
        // path is double-quoted, with backslashes turned into forward slashes for sh.
        var hookCommand = string.IsNullOrWhiteSpace(configuredHookCommand)
            ? "\"" + exe.Replace('\\', '/') + "\""
            : configuredHookCommand.Trim();
        var content = "#!/bin/sh\n" + hookCommand + " --hook pre-receive --repo \"" + repo + "\"\n";
        var target = Path.Combine(hookDirectory, "pre-receive");
        // Writing to a uniquely named temp file and then swapping it in means the hook path never
        // holds a partly written script.
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // The BOM is left out because bytes before #! would stop the shebang being recognized.
            await File.WriteAllTextAsync(temp, content, new UTF8Encoding(false), cancellationToken);
            // Off Windows, Git runs a hook only when its execute bit is set.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            // File.Replace needs an existing destination, hence the Move branch for a first-time
            // hook.
            if (File.Exists(target)) File.Replace(temp, target, null, true);
            else File.Move(temp, target);
        }
        finally
        {
            // The temp file still exists here only when writing or swapping failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes embedded quotes.
    /// </summary>
    private static string QuoteArg(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
