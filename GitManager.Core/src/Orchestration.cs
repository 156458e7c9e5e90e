/*
 * Provides three pieces of a self-hosted Git server: an exclusive lock file that marks a running
 * service, a resolver that finds and checks a Git install, and a pre-receive check that accepts or
 * rejects pushes. GitRuntimeManager keeps one cached RuntimeStatus, guarded by a semaphore, and
 * fills it from a configured path or, failing that, from an ordered search of install folders, the
 * registry and PATH. HookRunner reads the pushing user from the environment, checks write
 * permission, then applies tag and branch rules to each ref line of the push. It calls
 * GitRuntimeManager only for fast-forward checks.
 */
using System.IO.Pipes;
using System.Security.Principal;
namespace GitManager.Core;

/// <summary>
/// The lock is the open handle itself, not the file's existence, so the file may stay on disk after
/// the service stops.
/// </summary>
public static class ServiceActivityGuard
{
    /// <summary>
    /// Opens the lock file with FileShare.None and returns the stream, which the caller must keep
    /// open for as long as it counts as active. Disposing the stream releases the lock. A second
    /// open, from this or another process, fails with IOException, which is rethrown as
    /// InvalidOperationException.
    /// </summary>
    public static FileStream Acquire(GitManagerPaths paths)
    {
        Directory.CreateDirectory(paths.TempRoot);
        var lockPath = Path.Combine(paths.TempRoot, "service.active.lock");
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException ex) { throw new InvalidOperationException("Another GitManager service instance is already active for this data root.", ex); }
    }

    public static void EnsureStopped(GitManagerPaths paths)
    {
        // Acquires and at once releases the lock. It succeeds only if nobody holds it at that
        // moment, and it leaves the lock free on return.
        try { using var _ = Acquire(paths); }
        catch (InvalidOperationException ex) { throw new InvalidOperationException("Stop the GitManager service before this destructive operation.", ex); }
    }
}

/// <summary>
/// The outcome of a Git runtime check: the executable and its version text when Ready, otherwise
/// the reason in Message.
/// </summary>
public sealed record RuntimeStatus(bool Ready, string GitExecutable, string Version, string Message);

public sealed class GitRuntimeManager
{
    private readonly GitManagerPaths _paths;
    /// <summary>
    /// Serializes the slow path of EnsureRuntimeAsync so that only one caller at a time reads
    /// settings and starts Git processes.
    /// </summary>
    private readonly SemaphoreSlim _ensureLock = new(1, 1);
    private static readonly Version MinimumGitVersion = new(2, 30);
    /// <summary>
    /// Last ready status. Only EnsureRuntimeAsync writes it, under the lock, so a search by
    /// DetectInstalledRuntimeAsync never replaces the configured Git.
    /// </summary>
    private RuntimeStatus? _cachedStatus;
    public GitRuntimeManager(GitManagerPaths paths) { _paths = paths; }

    public async Task<RuntimeStatus> EnsureRuntimeAsync(CancellationToken cancellationToken = default)
    {
        // This check runs without the lock and is repeated under it. A cached status counts only
        // if it is ready and its executable still exists, so a removed install forces a new
        // search.
        var cached = _cachedStatus;
        if (cached is { Ready: true } && File.Exists(cached.GitExecutable)) return cached;
        await _ensureLock.WaitAsync(cancellationToken);
        try
        {
            cached = _cachedStatus;
            if (cached is { Ready: true } && File.Exists(cached.GitExecutable)) return cached;
            var settings = new SettingsService(_paths, new AtomicJsonStore(_paths)).Load();
            var environmentPath = Environment.GetEnvironmentVariable("GITMANAGER_GIT_PATH");
            // The settings value wins over the environment variable. Once either is set, discovery
            // is skipped: a missing file returns not-ready instead of falling back to a search.
            var configuredPath = !string.IsNullOrWhiteSpace(settings.GitExecutablePath) ? settings.GitExecutablePath : environmentPath;
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                var resolved = ResolveExplicitPath(configuredPath);
                if (resolved == null)
                {
                    var source = !string.IsNullOrWhiteSpace(settings.GitExecutablePath) ? "gitExecutablePath in appsettings.json" : "GITMANAGER_GIT_PATH";
                    return new(false, "", "", $"The Git executable configured by {source} was not found: {configuredPath}");
                }
                var configured = await ValidateGitAsync(resolved, "configured Git installation", cancellationToken);
                if (configured.Ready) _cachedStatus = configured;
                return configured;
            }
            RuntimeStatus? lastInvalid = null;
            // The first candidate that passes validation wins. If none pass, the reason from the
            // last failing candidate is reported.
            foreach (var candidate in DiscoverGitExecutables())
            {
                var validation = await ValidateGitAsync(candidate, "user-installed Git", cancellationToken);
                if (validation.Ready) { _cachedStatus = validation; return validation; }
                lastInvalid = validation;
            }
            return lastInvalid ?? new(false, "", "", "Git for Windows was not found. Install Git 2.30 or later for all users, or set gitExecutablePath in config/appsettings.json.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new(false, "", "", Redact(ex.Message)); }
        finally { _ensureLock.Release(); }
    }

    /// <summary>
    /// Turns a not-ready status into an InvalidOperationException that carries its message.
    /// </summary>
    public async Task<string> GetGitExecutableAsync(CancellationToken cancellationToken = default)
    {
        var status = await EnsureRuntimeAsync(cancellationToken);
        if (!status.Ready) throw new InvalidOperationException(status.Message);
        return status.GitExecutable;
    }

    /// <summary>
    /// Searches only discovered installs and ignores the configured path. It neither takes the lock
    /// nor touches the shared cache.
    /// </summary>
    public async Task<RuntimeStatus> DetectInstalledRuntimeAsync(CancellationToken cancellationToken = default)
    {
        RuntimeStatus? last = null;
        foreach (var candidate in DiscoverGitExecutables())
        {
            var validation = await ValidateGitAsync(candidate, "user-installed Git", cancellationToken);
            if (validation.Ready) return validation;
            last = validation;
        }
        return last ?? new(false, "", "", "Git for Windows was not found. Install Git 2.30 or later for all users.");
    }

    /// <summary>
    /// Checks run in order: the version command succeeds, its output parses, the version is at
    /// least 2.30, --exec-path succeeds, and that folder holds git-http-backend. The first failure
    /// returns not-ready with whatever version text is known so far.
    /// </summary>
    private async Task<RuntimeStatus> ValidateGitAsync(string git, string message, CancellationToken cancellationToken)
    {
        try
        {
            var version = await ProcessUtil.RunAsync(git, "--version", cancellationToken: cancellationToken);
            if (version.ExitCode != 0) return new(false, git, "", Redact(version.stderr));
            var versionText = version.stdout.Trim();
            var parsed = ParseVersion(versionText);
            if (parsed == null) return new(false, git, versionText, $"Could not parse the installed Git version: {versionText}");
            // For "git version 2.29.2.windows.1" the parsed version is 2.29.2, which is below 2.30
            // and is rejected. Version 2.30.0 compares greater than 2.30, so it passes.
            if (parsed < MinimumGitVersion) return new(false, git, versionText, $"Git {parsed} is unsupported. Install Git {MinimumGitVersion} or later.");
            var execPath = await ProcessUtil.RunAsync(git, "--exec-path", cancellationToken: cancellationToken);
            if (execPath.ExitCode != 0) return new(false, git, versionText, "The installed Git exec path could not be determined.");
            var execDirectory = execPath.stdout.Trim();
            if (!ContainsHttpBackend(execDirectory))
                return new(false, git, versionText, $"The installed Git does not include git-http-backend: {execDirectory}");
            return new RuntimeStatus(true, git, versionText, message);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new(false, git, "", Redact(ex.Message)); }
    }

    private static Version? ParseVersion(string value)
    {
        // Takes the first major.minor with an optional patch. For example, "2.43.0.windows.1"
        // gives 2.43.0, and a missing patch becomes 0. A number too large for int makes int.Parse
        // throw, which ValidateGitAsync turns into a not-ready status.
        var match = System.Text.RegularExpressions.Regex.Match(value, @"\b(?<major>\d+)\.(?<minor>\d+)(?:\.(?<patch>\d+))?", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return match.Success ? new(int.Parse(match.Groups["major"].Value), int.Parse(match.Groups["minor"].Value), match.Groups["patch"].Success ? int.Parse(match.Groups["patch"].Value) : 0) : null;
    }

    private static bool ContainsHttpBackend(string execPath)
    {
        if (string.IsNullOrWhiteSpace(execPath)) return false;
        // Forward slashes become the platform separator, so C:/x/libexec/git-core is checked as
        // C:\x\libexec\git-core on Windows.
        var directory = Path.GetFullPath(execPath.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(Path.Combine(directory, "git-http-backend.exe")) || File.Exists(Path.Combine(directory, "git-http-backend"));
    }

    private static string? ResolveExplicitPath(string configuredPath)
    {
        // Whitespace is trimmed first and then surrounding quotes, and %VAR% references are
        // expanded. A folder is probed as cmd\git.exe, then bin\git.exe, then git.exe directly
        // inside it.
        var expanded = Environment.ExpandEnvironmentVariables(configuredPath.Trim().Trim('"'));
        if (Directory.Exists(expanded))
        {
            foreach (var relative in new[] { @"cmd\git.exe", @"bin\git.exe", "git.exe" })
            {
                var candidate = Path.GetFullPath(Path.Combine(expanded, relative));
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
        // A relative value is treated as a file name to look for in each PATH folder, used exactly
        // as given with no extension added.
        if (!Path.IsPathFullyQualified(expanded)) return ResolveOnPath(expanded);
        var full = Path.GetFullPath(expanded);
        return File.Exists(full) ? full : null;
    }

    /// <summary>
    /// Candidates are produced lazily in the order common folders, registry, then PATH. Files that
    /// do not exist are skipped, and full paths are deduplicated case-insensitively so the same
    /// install is validated only once.
    /// </summary>
    private static IEnumerable<string> DiscoverGitExecutables()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in CommonInstallCandidates().Concat(RegistryCandidates()).Concat(PathCandidates()))
        {
            if (candidate is not null && File.Exists(candidate))
            {
                var full = Path.GetFullPath(candidate);
                if (seen.Add(full)) yield return full;
            }
        }
    }

    private static IEnumerable<string> CommonInstallCandidates()
    {
        // Empty roots, which GetFolderPath can return, are skipped. Each remaining root is probed
        // in three layouts.
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            yield return Path.Combine(root, "Git", "cmd", "git.exe");
            yield return Path.Combine(root, "Git", "bin", "git.exe");
            yield return Path.Combine(root, "Programs", "Git", "cmd", "git.exe");
        }
    }

    private static IEnumerable<string> RegistryCandidates()
    {
        // Reads the Git for Windows InstallPath from HKLM in its 64-bit and 32-bit views, then
        // from HKCU. Any registry error yields nothing for that view. The yields sit outside the
        // try because C# does not allow yield return inside a try block that has a catch.
        if (!OperatingSystem.IsWindows()) yield break;
        foreach (var (hive, view) in new[] { (Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64), (Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32), (Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default) })
        {
            string? installPath = null;
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\GitForWindows");
                installPath = key?.GetValue("InstallPath") as string;
            }
            catch { }
            if (!string.IsNullOrWhiteSpace(installPath))
            {
                yield return Path.Combine(installPath, "cmd", "git.exe");
                yield return Path.Combine(installPath, "bin", "git.exe");
            }
        }
    }

    private static IEnumerable<string?> PathCandidates()
    {
        var value = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(value)) yield break;
        // Entries are trimmed and stripped of quotes. An entry that Path.Combine rejects yields
        // null, which the callers filter out.
        foreach (var entry in value.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string? candidate = null;
            try { candidate = Path.Combine(entry.Trim('"'), OperatingSystem.IsWindows() ? "git.exe" : "git"); }
            catch { }
            yield return candidate;
        }
    }

    private static string? ResolveOnPath(string executable)
    {
        // Reuses the PATH candidates and strips the git file name off each to get back the folder,
        // then returns the first folder that holds the requested file.
        foreach (var directory in PathCandidates().Select(Path.GetDirectoryName).Where(x => x != null))
        {
            var candidate = Path.Combine(directory!, executable);
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }
        return null;
    }

    /// <summary>
    /// Replaces each case-insensitive occurrence of the two words, with any value that follows
    /// after ':' or '=', with "redacted" and trims the result.
    /// </summary>
    private static string Redact(string message) => AuditLogger.Redact(message, "authorization|password").Trim();
}

public sealed class HookRunner
{
    private readonly GitManagerPaths _paths;
    private readonly AtomicJsonStore _store;
    private readonly UserService _users;
    private readonly PermissionService _permissions;
    private readonly GitRuntimeManager _runtime;
    /// <summary>
    /// Each instance builds its own store, services and GitRuntimeManager, so its Git cache is not
    /// shared with other instances.
    /// </summary>
    public HookRunner(GitManagerPaths paths)
    {
        _paths = paths; _store = new(paths); _users = new(_store); _permissions = new(_store); _runtime = new(paths);
    }

    /// <summary>
    /// Returns 0 to accept the push and 1 to reject it, with the reason written to stderr. The user
    /// must come from GITMANAGER_USER, be enabled, and hold write permission before any ref is
    /// examined.
    /// </summary>
    public async Task<int> RunPreReceiveAsync(string repo, TextReader stdin, TextWriter stderr, CancellationToken cancellationToken = default)
    {
        var username = Environment.GetEnvironmentVariable("GITMANAGER_USER");
        if (string.IsNullOrWhiteSpace(username)) { await stderr.WriteLineAsync("GitManager: push rejected because the authenticated user is missing."); return 1; }
        GitRepositoryPath.ValidateRepoName(repo);
        var users = _users.LoadUsers();
        // Names are compared after normalization. A disabled account is reported as not
        // recognized.
        var user = users.Users.FirstOrDefault(x => x.NormalizedUsername == NameNormalizer.Normalize(username) && x.Enabled);
        if (user is null) { await stderr.WriteLineAsync("GitManager: push rejected because the user is not recognized."); return 1; }
        if (!_permissions.HasPermission(repo, user.Id, GitOperation.write, users, _users.LoadGroups())) { await stderr.WriteLineAsync("GitManager: push rejected because write permission is required."); return 1; }
        var acl = _permissions.LoadAcl().Repositories.FirstOrDefault(x => x.Repo.Equals(repo, StringComparison.OrdinalIgnoreCase));
        // A repository with no ACL entry accepts the push without reading stdin.
        if (acl == null) return 0;
        string? line;
        // Each line is "old new ref". Lines without exactly three fields are skipped, and the
        // first broken rule rejects the whole push.
        while ((line = await stdin.ReadLineAsync(cancellationToken)) != null)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3) continue;
            var (oldRev, newRev, refName) = (parts[0], parts[1], parts[2]);
            // An all-zero new id means the ref is being deleted. An all-zero old id means it is
            // being created.
            var deleting = IsZero(newRev);
            var creating = IsZero(oldRev);
            if (refName.StartsWith("refs/tags/", StringComparison.Ordinal))
            {
                if (deleting && acl.TagRules.DenyDelete) { await stderr.WriteLineAsync("GitManager: deleting tags is not allowed."); return 1; }
                // A tag deletion is not a creation, so DenyUpdateExisting also rejects it even
                // when DenyDelete is off.
                if (!creating && acl.TagRules.DenyUpdateExisting) { await stderr.WriteLineAsync("GitManager: updating existing tags is not allowed."); return 1; }
            }
            // Every matching rule is checked, not just the first. A pattern that covers refs/tags/
            // applies to tags as well.
            foreach (var rule in acl.BranchProtections.Where(x => RefMatches(x.Pattern, refName)))
            {
                if (deleting && rule.DenyDelete) { await stderr.WriteLineAsync($"GitManager: deleting protected branch {refName} is not allowed."); return 1; }
                // This rule blocks creations, updates and deletions alike for users outside the
                // allowed lists. Groups are reloaded for each matching rule.
                if (rule.DenyDirectPush && !IsUserAllowed(rule, user, _users.LoadGroups())) { await stderr.WriteLineAsync($"GitManager: direct push to protected branch {refName} is not allowed."); return 1; }
                // Runs Git only for real updates. Creations and deletions have no old-to-new
                // history to compare.
                if (rule.DenyNonFastForward && !creating && !deleting && !await IsFastForwardAsync(repo, oldRev, newRev, cancellationToken)) { await stderr.WriteLineAsync($"GitManager: non-fast-forward update to {refName} is not allowed."); return 1; }
            }
        }
        return 0;
    }

    private static bool IsUserAllowed(BranchProtection rule, GitUser user, GroupsDocument groups)
    {
        if (rule.AllowedPushUserIds.Contains(user.Id, StringComparer.OrdinalIgnoreCase)) return true;
        // Group membership uses the default ordinal match on UserIds. The collected group ids are
        // then compared case-insensitively with the rule's list.
        var ids = groups.Groups.Where(x => x.UserIds.Contains(user.Id)).Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return rule.AllowedPushGroupIds.Any(ids.Contains);
    }

    private static bool RefMatches(string pattern, string refName) => pattern.EndsWith('*') ? refName.StartsWith(pattern[..^1], StringComparison.Ordinal) : refName.Equals(pattern, StringComparison.Ordinal);
    /// <summary>
    /// Covers 40-character SHA-1 and 64-character SHA-256 ids. A string of any other length is
    /// never zero.
    /// </summary>
    private static bool IsZero(string rev) => rev.Length is 40 or 64 && rev.All(c => c == '0');

    /// <summary>
    /// Both ids are checked as hex before they are placed in the argument string. Git runs inside
    /// the repository folder under RepositoryRoot, and any non-zero exit, including an error,
    /// counts as not fast-forward.
    /// </summary>
    private async Task<bool> IsFastForwardAsync(string repo, string oldRev, string newRev, CancellationToken cancellationToken)
    {
        if (!IsObjectId(oldRev) || !IsObjectId(newRev))
            throw new InvalidDataException("Git supplied an invalid revision identifier.");
        var git = await _runtime.GetGitExecutableAsync(cancellationToken);
        var cwd = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo);
        var result = await ProcessUtil.RunAsync(git, $"merge-base --is-ancestor {oldRev} {newRev}", cwd, cancellationToken: cancellationToken);
        return result.ExitCode == 0;
    }

    /// <summary>
    /// Accepts only 40 or 64 hexadecimal characters, in either case.
    /// </summary>
    private static bool IsObjectId(string value) =>
        value.Length is 40 or 64 && System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9a-fA-F]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
