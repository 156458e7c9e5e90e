/*
 * Makes zip backups of single bare Git repositories and restores them, and packs or unpacks the
 * whole server as one zip with a hash manifest. A backup clones the repository as a mirror into a
 * temp folder, zips it to a temporary file, renames it into the backup root, records its size and
 * SHA-256 in backups.json, then prunes older archives. Restore and import first scan every zip
 * entry for path escape and total size. They then extract into staging and validate. Last, they
 * swap folders, keeping the old one aside so a failure can move it back. Every public operation
 * except listing first requires the service to be stopped, unless a backup caller opts out.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace GitManager.Core;

/// <summary>
/// Each method builds its own AtomicJsonStore and reloads backups.json, so records are read fresh
/// on every call; only the settings are loaded once.
/// </summary>
public sealed class BackupService
{
    private readonly GitManagerPaths _paths;
    /// <summary>
    /// Loaded once in the constructor, so a retention change made later is not seen by this
    /// instance.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Creates the backup root up front so enumerations, moves and renames into it do not fail on a
    /// fresh install.
    /// </summary>
    public BackupService(GitManagerPaths paths) { _paths = paths; _settings = new SettingsService(paths, new AtomicJsonStore(paths)).Load(); Directory.CreateDirectory(_paths.BackupRoot); }

    /// <summary>
    /// Returns the full path of the new archive. allowActiveService skips the stopped-service
    /// check; everything else runs the same. On any failure no record is written and the temp zip
    /// and mirror are removed.
    /// </summary>
    public async Task<string> CreateZipBackupAsync(string repo, string type = "manual", CancellationToken cancellationToken = default, bool allowActiveService = false)
    {
        if (!allowActiveService)
        {
            ServiceActivityGuard.EnsureStopped(_paths);
        }

        GitRepositoryPath.ValidateRepoName(repo);
        var source = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo);
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("Repository does not exist.");
        // A top-level HEAD file is the quick test for a bare repository; a working tree keeps HEAD
        // inside .git, so it is refused here.
        if (!File.Exists(Path.Combine(source, "HEAD"))) throw new InvalidDataException("Only bare Git repositories can be backed up.");
        // The type becomes part of the file name, so it must be 1 to 32 characters from letters,
        // digits, underscore and dash; "nightly" passes, while "pre release" or "../x" throws.
        if (string.IsNullOrWhiteSpace(type) || type.Length > 32 || !System.Text.RegularExpressions.Regex.IsMatch(type, "^[A-Za-z0-9_-]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new ArgumentException("Backup type may only contain letters, numbers, underscore, and dash.", nameof(type));
        // Example: repo "team/app" backed up at 14:05:09 UTC gives
        // "team_app_<yyyy-MM-dd>_140509_manual.zip". Slashes become underscores so nested
        // repositories land flat in the backup root.
        var fileName = $"{repo.Replace('/', '_')}_{DateTime.UtcNow:yyyy-MM-dd_HHmmss}_{type}.zip";
        var target = Path.Combine(_paths.BackupRoot, fileName);
        // The temp file sits beside the target so the final File.Move is a rename, and a
        // half-written zip never carries the final name.
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
        // A unique mirror folder under TempRoot keeps concurrent backups from sharing a clone.
        var mirror = Path.Combine(_paths.TempRoot, "backup-mirror-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Only the parent (TempRoot) is created; git clone creates the mirror folder itself.
            Directory.CreateDirectory(Path.GetDirectoryName(mirror)!);
            var git = await new GitRuntimeManager(_paths).GetGitExecutableAsync(cancellationToken);
            // --no-local makes git copy objects through its transport instead of hard-linking the
            // object files, so the archive shares no files with the live repository.
            await ProcessUtil.RunCheckedAsync(git, $"clone --mirror --no-local {QuoteArg(source)} {QuoteArg(mirror)}", _paths.TempRoot, null, cancellationToken);
            ValidateBareRepository(mirror);
            // includeBaseDirectory is false so HEAD, objects and refs sit at the zip root, the
            // layout RestoreZipBackup extracts straight into the repository folder.
            ZipFile.CreateFromDirectory(mirror, temp, CompressionLevel.Optimal, false);
            // Reopens the written zip to confirm a top-level HEAD entry exists before the file
            // gets its final name.
            using (var archive = ZipFile.OpenRead(temp)) if (!archive.Entries.Any(x => x.FullName.Equals("HEAD", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Backup archive does not contain a bare repository HEAD.");
            // Overwrites a same-named archive, which happens when one repo and type are backed up
            // twice in the same second; RegisterBackup then replaces the old record by path.
            File.Move(temp, target, true);
            // Registering before retention means the new archive's record exists, and retention
            // deletes records together with the files it prunes.
            RegisterBackup(repo, target, type);
            ApplyRetention(repo);
        }
        finally
        {
            // After success the temp file was already moved, so only the mirror is left to remove.
            if (File.Exists(temp)) File.Delete(temp);
            if (Directory.Exists(mirror)) Directory.Delete(mirror, true);
        }
        return target;
    }

    /// <summary>
    /// Blocking wrapper: always requires a stopped service and cannot be cancelled.
    /// </summary>
    public string CreateZipBackup(string repo, string type = "manual") => CreateZipBackupAsync(repo, type).GetAwaiter().GetResult();

    /// <summary>
    /// Replaces or creates the repository folder from a zip. With overwrite false an existing
    /// repository makes it throw before anything is touched. The old repository is kept beside the
    /// target until the hook sync and record update succeed.
    /// </summary>
    public void RestoreZipBackup(string backupPath, string repo, bool overwrite)
    {
        ServiceActivityGuard.EnsureStopped(_paths);
        if (!File.Exists(backupPath)) throw new FileNotFoundException("Backup file was not found.", backupPath);
        // Checks the compressed file size before the archive is opened at all.
        if (new FileInfo(backupPath).Length > 100L * 1024 * 1024 * 1024)
            throw new InvalidDataException("Backup archive exceeds the 100 GiB safety limit.");
        GitRepositoryPath.ValidateRepoName(repo);
        // Only archives listed in backups.json are checked for size and hash; an unlisted zip goes
        // straight on to the entry scan.
        VerifyIndexedBackup(backupPath);
        var target = GitRepositoryPath.ResolveUnderRoot(_paths.RepositoryRoot, repo);
        if (Directory.Exists(target) && !overwrite) throw new InvalidOperationException("Target repository already exists. Use overwrite to replace it.");
        // Staging and rollback are siblings of the target, so the later Directory.Move calls stay
        // on one volume.
        var staging = target + ".restore-" + Guid.NewGuid().ToString("N");
        var rollback = target + ".previous-" + Guid.NewGuid().ToString("N");
        // targetMoved means the old repository now sits at rollback; restoredIntoPlace means
        // target holds the restored copy; rollbackReady is set only after every step, hook sync
        // and record update included, has finished.
        bool targetMoved = false, restoredIntoPlace = false, rollbackReady = false;
        try
        {
            Directory.CreateDirectory(staging);
            const long maxExpandedBytes = 100L * 1024 * 1024 * 1024;
            using (var archive = ZipFile.OpenRead(backupPath))
            {
                // Scans names and sizes before anything is written. Each entry must resolve inside
                // staging, so "../x/HEAD" lands beside staging and fails. Sizes add up in checked
                // arithmetic, so an overflow throws instead of wrapping.
                if (archive.Entries.Count > 2_000_000) throw new InvalidDataException("Backup archive contains too many entries.");
                long expanded = 0;
                foreach (var entry in archive.Entries)
                {
                    var full = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // The trailing separator stops a sibling such as "<staging>x" from passing as
                    // inside staging.
                    var stagingPrefix = staging.EndsWith(Path.DirectorySeparatorChar) ? staging : staging + Path.DirectorySeparatorChar;
                    if (!full.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Backup archive contains an unsafe path.");
                    expanded = checked(expanded + entry.Length);
                    if (expanded > maxExpandedBytes) throw new InvalidDataException("Backup archive expanded size exceeds the 100 GiB safety limit.");
                    // entry.Length is the uncompressed size the zip declares for that entry.
                    if (entry.Length > maxExpandedBytes) throw new InvalidDataException("Backup archive contains an oversized entry.");
                }
            }
            ZipFile.ExtractToDirectory(backupPath, staging);
            // Validated while still in staging, before the existing repository is moved.
            ValidateBareRepository(staging);
            // The old repository is moved aside before the staged one takes its name; neither
            // folder is deleted at this point.
            if (Directory.Exists(target)) { Directory.Move(target, rollback); targetMoved = true; }
            Directory.Move(staging, target);
            restoredIntoPlace = true;
            // Example: a target of RepositoryRoot\team\app becomes "team/app" for the hook sync.
            var relative = Path.GetRelativePath(_paths.RepositoryRoot, target).Replace(Path.DirectorySeparatorChar, '/');
            // Runs inside the try so a failed hook sync also undoes the swap.
            new RepositoryService(_paths, new GitRuntimeManager(_paths)).SyncHookAsync(relative).GetAwaiter().GetResult();
            MarkRestored(backupPath);
            rollbackReady = true;
        }
        catch
        {
            // Deletes the new target only if the swap had started, then moves the old repository
            // back. If either step throws, the original error is replaced by one asking the
            // operator to keep the .previous folder; otherwise the original exception is rethrown.
            bool rollbackSucceeded = true;
            if (Directory.Exists(target) && (targetMoved || restoredIntoPlace))
            {
                try { Directory.Delete(target, true); }
                catch { rollbackSucceeded = false; }
            }
            if (targetMoved && Directory.Exists(rollback) && !Directory.Exists(target))
            {
                try { Directory.Move(rollback, target); }
                catch { rollbackSucceeded = false; }
            }
            if (!rollbackSucceeded)
                throw new InvalidOperationException("Backup restore failed and rollback could not be completed. Preserve the .previous directory for manual recovery.");
            throw;
        }
        finally
        {
            // After success staging no longer exists because it was moved. The old repository is
            // deleted only after a full success; after a failure it was either moved back or left
            // for recovery.
            TryDeleteDirectory(staging);
            if (rollbackReady && targetMoved) TryDeleteDirectory(rollback);
        }
    }
    /// <summary>
    /// A bare repository here means HEAD, objects and refs all exist directly in the folder.
    /// </summary>
    private static void ValidateBareRepository(string path)
    {
        if (!File.Exists(Path.Combine(path, "HEAD")) || !Directory.Exists(Path.Combine(path, "objects")) || !Directory.Exists(Path.Combine(path, "refs")))
            throw new InvalidDataException("Backup is not a valid bare Git repository.");
    }
    /// <summary>
    /// Keeps the repository's newest recorded archives by creation time and deletes the rest. The
    /// records name the repository, because a flat file name such as "team_app.git_…" may belong
    /// to "team/app.git" or "team_app.git". Max(1, …) means a setting of 0 or below still keeps
    /// one; with a setting of 3 and five archives, the two oldest go.
    /// Per-file errors are swallowed so one locked file neither stops the loop nor fails the
    /// backup.
    /// </summary>
    private void ApplyRetention(string repo)
    {
        foreach (var file in ListBackups(repo).Select(x => x.Path).Where(File.Exists).OrderByDescending(File.GetCreationTimeUtc).Skip(Math.Max(1, _settings.Backup.RetentionPerRepository)).ToList())
        {
            try { File.Delete(file); RemoveBackupRecord(file); } catch { }
        }
    }

    /// <summary>
    /// A null or blank repo lists every record; otherwise the repo name matches case-insensitively.
    /// Newest CreatedAt comes first.
    /// </summary>
    public IReadOnlyList<BackupRecord> ListBackups(string? repo = null)
    {
        var store = new AtomicJsonStore(_paths);
        return store.Load<BackupsDocument>("backups.json").Backups.Where(x => string.IsNullOrWhiteSpace(repo) || x.Repo.Equals(repo, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.CreatedAt).ToList();
    }

    /// <summary>
    /// Builds staging with config/, repos/, backups/, optional logs/ and manifest.json, zips it to
    /// a temp file and renames it into place. With no path it writes a time-stamped zip into the
    /// backup root and returns the final full path.
    /// </summary>
    public async Task<string> ExportServerAsync(string? exportPath = null, bool includeLogs = false, CancellationToken cancellationToken = default)
    {
        ServiceActivityGuard.EnsureStopped(_paths);
        var target = exportPath is null ? Path.Combine(_paths.BackupRoot, $"gitmanager-export_{DateTime.UtcNow:yyyy-MM-dd_HHmmss}.zip") : Path.GetFullPath(exportPath);
        ValidateArchivePath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var staging = Path.Combine(_paths.TempRoot, "server-export-" + Guid.NewGuid().ToString("N"));
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(staging);
            var configStaging = Path.Combine(staging, "config"); Directory.CreateDirectory(configStaging);
            var store = new AtomicJsonStore(_paths);
            var exportSettings = store.Load<AppSettings>("appsettings.json");
            // Machine-specific roots, the Git path, the certificate path and its encrypted
            // password are blanked, so these values do not go into the archive.
            exportSettings.DataRoot = ""; exportSettings.GitExecutablePath = ""; exportSettings.RepositoryRoot = ""; exportSettings.BackupRoot = ""; exportSettings.LogRoot = ""; exportSettings.Https.PfxPath = ""; exportSettings.Https.EncryptedPfxPassword = "";
            CopyJson(store, "appsettings.json", configStaging, exportSettings);
            CopyJson(store, "users.json", configStaging, store.Load<UsersDocument>("users.json"));
            CopyJson(store, "groups.json", configStaging, store.Load<GroupsDocument>("groups.json"));
            CopyJson(store, "acl.json", configStaging, store.Load<AclDocument>("acl.json"));
            CopyJson(store, "tokens.json", configStaging, store.Load<TokensDocument>("tokens.json"));
            var backups = store.Load<BackupsDocument>("backups.json");
            ValidateBackupRecords(backups, _paths.BackupRoot);
            foreach (var backup in backups.Backups) backup.Path = "backups/" + Path.GetFileName(backup.Path);
            CopyJson(store, "backups.json", configStaging, backups);
            CopyDirectoryContents(_paths.RepositoryRoot, Path.Combine(staging, "repos"), cancellationToken);
            // The temp file ends in ".tmp-<guid>", so "*.zip" already skips it. The filter also
            // leaves out an existing file at the target path, so an older export is not packed
            // into its replacement.
            CopyDirectoryContents(_paths.BackupRoot, Path.Combine(staging, "backups"), cancellationToken, "*.zip", file => !Path.GetFullPath(file).Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase));
            // Only audit-*.jsonl files are taken from the log root.
            if (includeLogs) CopyDirectoryContents(_paths.LogRoot, Path.Combine(staging, "logs"), cancellationToken, "audit-*.jsonl");
            // The manifest records each staged file's forward-slash relative path, SHA-256 and
            // size; the import later checks these both ways.
            var manifest = new ServerExportManifest();
            foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Where(x => !x.Equals(Path.Combine(staging, "manifest.json"), StringComparison.OrdinalIgnoreCase)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                manifest.Items.Add(new ServerExportItem { Path = Path.GetRelativePath(staging, file).Replace(Path.DirectorySeparatorChar, '/'), Sha256 = ComputeSha256(file), SizeBytes = new FileInfo(file).Length });
            }
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(Path.Combine(staging, "manifest.json"), JsonSerializer.Serialize(manifest, JsonDefaults.Options), new System.Text.UTF8Encoding(false));
            ZipFile.CreateFromDirectory(staging, temp, CompressionLevel.Optimal, false);
            File.Move(temp, target, true);
            return target;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    public string ExportServer(string? exportPath = null, bool includeLogs = false) => ExportServerAsync(exportPath, includeLogs).GetAwaiter().GetResult();

    /// <summary>
    /// Replaces config, repositories and backups with the contents of an export. resetTokens, true
    /// by default, disables every imported token. The live folders are moved aside first and moved
    /// back if any later step throws.
    /// </summary>
    public void ImportServer(string importPath, bool overwrite, bool resetTokens = true)
    {
        ServiceActivityGuard.EnsureStopped(_paths);
        if (!File.Exists(importPath)) throw new FileNotFoundException("Server export was not found.", importPath);
        // For import only the .zip suffix and control characters are checked.
        ValidateArchivePath(Path.GetFullPath(importPath), false);
        if (!overwrite && HasExistingBusinessData()) throw new InvalidOperationException("Configuration already exists. Use overwrite to import.");
        var staging = Path.Combine(_paths.TempRoot, "server-import-" + Guid.NewGuid().ToString("N"));
        var rollback = Path.Combine(_paths.TempRoot, "server-import-backup-" + Guid.NewGuid().ToString("N"));
        // Each flag is set right after its folder is moved aside, so the catch restores only what
        // actually moved.
        bool movedConfig = false, movedRepositories = false, movedBackups = false;
        bool rollbackIncomplete = false;
        try
        {
            Directory.CreateDirectory(staging);
            using (var archive = ZipFile.OpenRead(importPath))
            {
                // The whole-server limit is 200 GiB, double the single-repository restore limit.
                const long maxExpandedBytes = 200L * 1024 * 1024 * 1024;
                if (archive.Entries.Count > 2_000_000) throw new InvalidDataException("Server export contains too many entries.");
                long expanded = 0;
                var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in archive.Entries)
                {
                    // Names are compared with forward slashes, no trailing slash and ignoring
                    // case, so "a/b" and "A\b/" collide. Empty names are skipped.
                    var normalizedName = entry.FullName.Replace('\\', '/').TrimEnd('/');
                    if (normalizedName.Length > 0 && !entries.Add(normalizedName))
                        throw new InvalidDataException("Server export contains a duplicate entry: " + normalizedName);
                    var full = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    var stagingPrefix = staging.EndsWith(Path.DirectorySeparatorChar) ? staging : staging + Path.DirectorySeparatorChar;
                    if (!full.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Server export contains an unsafe path.");
                    expanded = checked(expanded + entry.Length);
                    if (expanded > maxExpandedBytes) throw new InvalidDataException("Server export expanded size exceeds the 200 GiB safety limit.");
                }
            }
            ZipFile.ExtractToDirectory(importPath, staging);
            // A missing manifest.json makes ReadAllText throw, which aborts the import before any
            // live folder is moved.
            var manifest = JsonSerializer.Deserialize<ServerExportManifest>(File.ReadAllText(Path.Combine(staging, "manifest.json")), JsonDefaults.Options) ?? throw new InvalidDataException("Server export manifest is invalid.");
            SchemaValidator.Validate(manifest);
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in manifest.Items)
            {
                // Each manifest item must be unique, resolve inside staging, exist, and match its
                // size and hash.
                if (string.IsNullOrWhiteSpace(item.Path) || !expected.Add(item.Path.Replace('\\', '/'))) throw new InvalidDataException("Export manifest contains an invalid or duplicate item: " + item.Path);
                var file = Path.GetFullPath(Path.Combine(staging, item.Path.Replace('/', Path.DirectorySeparatorChar)));
                if (!IsUnder(staging, file) || !File.Exists(file)) throw new InvalidDataException("Export item is missing: " + item.Path);
                if (new FileInfo(file).Length != item.SizeBytes || !ComputeSha256(file).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Export item hash mismatch: " + item.Path);
            }
            var actual = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(staging, x).Replace(Path.DirectorySeparatorChar, '/')).Where(x => !x.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The files present, apart from manifest.json, must equal the listed set exactly, so
            // an extra unlisted file also fails.
            if (!actual.SetEquals(expected)) throw new InvalidDataException("Server export manifest does not exactly cover the archive contents.");
            // Validation may rewrite migrated config text in staging, and that rewritten text is
            // what gets copied into place.
            ValidateImportedConfiguration(staging);
            // Staging is the root here, so relative paths like "backups/x.zip" resolve to the
            // staged archives.
            ValidateBackupRecords(JsonSerializer.Deserialize<BackupsDocument>(File.ReadAllText(Path.Combine(staging, "config", "backups.json")), JsonDefaults.Options) ?? throw new InvalidDataException("Imported backups.json is invalid."), staging);
            // Makes sure all three roots exist, since the next lines move them.
            _paths.EnsureLayout();
            Directory.Move(_paths.ConfigRoot, rollback + "-config"); movedConfig = true;
            Directory.Move(_paths.RepositoryRoot, rollback + "-repos"); movedRepositories = true;
            Directory.Move(_paths.BackupRoot, rollback + "-backups"); movedBackups = true;
            // Config is copied first so token reset and path normalizing change the new files, not
            // the moved-aside ones.
            CopyDirectoryContents(Path.Combine(staging, "config"), _paths.ConfigRoot, CancellationToken.None);
            if (resetTokens)
            {
                var tokensPath = Path.Combine(_paths.ConfigRoot, "tokens.json");
                var tokens = JsonSerializer.Deserialize<TokensDocument>(File.ReadAllText(tokensPath), JsonDefaults.Options) ?? new TokensDocument();
                // ??= keeps an existing revocation time and stamps only tokens not yet revoked.
                foreach (var token in tokens.Tokens) { token.Enabled = false; token.RevokedAt ??= DateTimeOffset.UtcNow; }
                File.WriteAllText(tokensPath, JsonSerializer.Serialize(tokens, JsonDefaults.Options), new System.Text.UTF8Encoding(false));
            }
            // Turns each record's path into an absolute path under the live backup root, keeping
            // only the file name.
            NormalizeImportedBackups();
            CopyDirectoryContents(Path.Combine(staging, "repos"), _paths.RepositoryRoot, CancellationToken.None);
            CopyDirectoryContents(Path.Combine(staging, "backups"), _paths.BackupRoot, CancellationToken.None, "*.zip");
            // CopyDirectoryContents returns early when the source is missing, so this ensures both
            // roots exist even if the archive had no repos or backups.
            Directory.CreateDirectory(_paths.RepositoryRoot); Directory.CreateDirectory(_paths.BackupRoot);
            // Re-checks the records against the copied archives at their new absolute paths.
            ValidateBackupRecords(new AtomicJsonStore(_paths).Load<BackupsDocument>("backups.json"), _paths.BackupRoot);
            // Hooks are synced for every repository; a failure here also triggers the rollback.
            foreach (var repo in new RepositoryService(_paths, new GitRuntimeManager(_paths)).ListRepositories()) new RepositoryService(_paths, new GitRuntimeManager(_paths)).SyncHookAsync(repo).GetAwaiter().GetResult();
        }
        catch
        {
            // Rollback deletes the new folders, then moves each saved folder back.
            // rollbackIncomplete is set when a delete fails, when a saved folder is still in the
            // temp area after its move, or when any step throws.
            if (movedConfig || movedRepositories || movedBackups)
            {
                try
                {
                    if (movedConfig) rollbackIncomplete |= !TryDeleteDirectory(_paths.ConfigRoot);
                    if (movedRepositories) rollbackIncomplete |= !TryDeleteDirectory(_paths.RepositoryRoot);
                    if (movedBackups) rollbackIncomplete |= !TryDeleteDirectory(_paths.BackupRoot);
                    if (movedConfig && Directory.Exists(rollback + "-config")) Directory.Move(rollback + "-config", _paths.ConfigRoot);
                    if (movedConfig) rollbackIncomplete |= Directory.Exists(rollback + "-config");
                    if (movedRepositories && Directory.Exists(rollback + "-repos")) Directory.Move(rollback + "-repos", _paths.RepositoryRoot);
                    if (movedRepositories) rollbackIncomplete |= Directory.Exists(rollback + "-repos");
                    if (movedBackups && Directory.Exists(rollback + "-backups")) Directory.Move(rollback + "-backups", _paths.BackupRoot);
                    if (movedBackups) rollbackIncomplete |= Directory.Exists(rollback + "-backups");
                }
                catch { rollbackIncomplete = true; }
            }
            // The saved folders are this base path with the suffixes -config, -repos and -backups.
            if (rollbackIncomplete) throw new InvalidOperationException($"Server import failed and rollback could not be completed. Preserve recovery data at '{rollback}'.");
            throw;
        }
        finally { TryDeleteDirectory(staging); if (!rollbackIncomplete) { TryDeleteDirectory(rollback + "-config"); TryDeleteDirectory(rollback + "-repos"); TryDeleteDirectory(rollback + "-backups"); } }
    }

    /// <summary>
    /// Removes any record with the same path, ignoring case, before adding the new one, so a
    /// rewritten archive is listed only once.
    /// </summary>
    private void RegisterBackup(string repo, string path, string type)
    {
        var fileInfo = new FileInfo(path);
        var record = new BackupRecord { Repo = repo, Path = path, Sha256 = ComputeSha256(path), SizeBytes = fileInfo.Length, Type = type, Status = "completed" };
        // Update holds the store's lock from load to save, so concurrent backups keep each other's
        // records.
        new AtomicJsonStore(_paths).Update<BackupsDocument>("backups.json", backups => { backups.Backups.RemoveAll(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase)); backups.Backups.Add(record); return backups; });
    }

    /// <summary>
    /// Looks the archive up by its full path. An unlisted archive returns silently; a listed one
    /// must match both size and hash.
    /// </summary>
    private void VerifyIndexedBackup(string path)
    {
        var store = new AtomicJsonStore(_paths);
        var backup = store.Load<BackupsDocument>("backups.json").Backups.FirstOrDefault(x => x.Path.Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        if (backup is null) return;
        var info = new FileInfo(path);
        if (info.Length != backup.SizeBytes || !ComputeSha256(path).Equals(backup.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Backup SHA256 or size does not match backups.json.");
    }

    /// <summary>
    /// Stamps RestoredAt on the matching record, and saves only when a record was found.
    /// </summary>
    private void MarkRestored(string path)
    {
        var store = new AtomicJsonStore(_paths);
        var backups = store.Load<BackupsDocument>("backups.json");
        var backup = backups.Backups.FirstOrDefault(x => x.Path.Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        if (backup is not null)
        {
            backup.RestoredAt = DateTimeOffset.UtcNow;
            store.Save("backups.json", backups);
        }
    }

    /// <summary>
    /// Removes every record with this path under the store's lock, so a record that a concurrent
    /// backup registers in between is kept.
    /// </summary>
    private void RemoveBackupRecord(string path)
    {
        new AtomicJsonStore(_paths).Update<BackupsDocument>("backups.json", backups => { backups.Backups.RemoveAll(x => x.Path.Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)); return backups; });
    }

    /// <summary>
    /// Reads sequentially through a 1 MiB buffer and returns lowercase hex; all callers compare
    /// hashes ignoring case.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Serializes the given value, not the file on disk, so the exported config carries the edits
    /// made before the call. No byte-order mark.
    /// </summary>
    private static void CopyJson<T>(AtomicJsonStore store, string fileName, string targetRoot, T value) => File.WriteAllText(Path.Combine(targetRoot, fileName), JsonSerializer.Serialize(value, JsonDefaults.Options), new System.Text.UTF8Encoding(false));

    /// <summary>
    /// Reads the copied backups.json and points each record at BackupRoot plus its file name, so
    /// "backups/x.zip" becomes an absolute path on this machine.
    /// </summary>
    private void NormalizeImportedBackups()
    {
        var backupsPath = Path.Combine(_paths.ConfigRoot, "backups.json");
        var backups = JsonSerializer.Deserialize<BackupsDocument>(File.ReadAllText(backupsPath), JsonDefaults.Options) ?? new BackupsDocument();
        foreach (var backup in backups.Backups)
            backup.Path = Path.Combine(_paths.BackupRoot, Path.GetFileName(backup.Path));
        File.WriteAllText(backupsPath, JsonSerializer.Serialize(backups, JsonDefaults.Options), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// appsettings.json is not in the list, so settings alone do not count as existing data. Any
    /// *.git folder at any depth under the repository root does count.
    /// </summary>
    private bool HasExistingBusinessData()
    {
        var files = new[] { "users.json", "groups.json", "acl.json", "tokens.json", "backups.json" };
        if (files.Any(file => File.Exists(Path.Combine(_paths.ConfigRoot, file)))) return true;
        return Directory.Exists(_paths.RepositoryRoot) && Directory.EnumerateDirectories(_paths.RepositoryRoot, "*.git", SearchOption.AllDirectories).Any();
    }

    /// <summary>
    /// A missing source is a no-op. All folders are created first, so empty ones such as refs/tags
    /// survive. searchPattern filters only files, and the filter receives each source file path.
    /// Existing targets are overwritten.
    /// </summary>
    private static void CopyDirectoryContents(string source, string destination, CancellationToken cancellationToken, string searchPattern = "*", Func<string, bool>? fileFilter = null)
    {
        if (!Directory.Exists(source)) return;
        Directory.CreateDirectory(destination);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories)) { cancellationToken.ThrowIfCancellationRequested(); Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory))); }
        foreach (var file in Directory.EnumerateFiles(source, searchPattern, SearchOption.AllDirectories)) { cancellationToken.ThrowIfCancellationRequested(); if (fileFilter is null || fileFilter(file)) { var target = Path.Combine(destination, Path.GetRelativePath(source, file)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target, true); } }
    }
    /// <summary>
    /// All six config files must be present; a missing one throws.
    /// </summary>
    private static void ValidateImportedConfiguration(string staging)
    {
        var store = new ImportValidationStore(Path.Combine(staging, "config"));
        store.Validate<AppSettings>("appsettings.json");
        store.Validate<UsersDocument>("users.json");
        store.Validate<GroupsDocument>("groups.json");
        store.Validate<AclDocument>("acl.json");
        store.Validate<TokensDocument>("tokens.json");
        store.Validate<BackupsDocument>("backups.json");
    }

    /// <summary>
    /// Each record needs a valid repo name and a .zip path. Relative paths resolve against root,
    /// and absolute ones must still lie under it. The file must exist and match its size and hash.
    /// </summary>
    private static void ValidateBackupRecords(BackupsDocument document, string root)
    {
        foreach (var record in document.Backups)
        {
            GitRepositoryPath.ValidateRepoName(record.Repo);
            if (string.IsNullOrWhiteSpace(record.Path) || !record.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup record path is invalid: " + record.Path);
            var file = Path.IsPathFullyQualified(record.Path) ? Path.GetFullPath(record.Path) : Path.GetFullPath(Path.Combine(root, record.Path));
            if (!IsUnder(root, file) || !File.Exists(file)) throw new InvalidDataException("Backup record points to a missing archive: " + record.Path);
            var info = new FileInfo(file);
            if (info.Length != record.SizeBytes || !ComputeSha256(file).Equals(record.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup record hash or size mismatch: " + record.Path);
        }
    }

    /// <summary>
    /// Only requires a non-blank path ending in .zip that has no control characters.
    /// </summary>
    private static void ValidateArchivePath(string path, bool mustBeUnderBackupRoot = true)
    {
        if (string.IsNullOrWhiteSpace(path) || !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Archive path must be a .zip file.", nameof(path));
        if (path.Any(char.IsControl)) throw new ArgumentException("Archive path may not contain control characters.", nameof(path));
    }
    /// <summary>
    /// A separator is appended after trimming, so the root itself and siblings like "root2" are not
    /// counted as under root. Case is ignored.
    /// </summary>
    private static bool IsUnder(string root, string path) => Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns true when the folder is gone afterwards, including when it never existed. Any
    /// exception gives false.
    /// </summary>
    private static bool TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            return !Directory.Exists(path);
        }
        catch { return false; }
    }
    /// <summary>
    /// Wraps the value in double quotes and escapes embedded quotes with a backslash for the git
    /// command line.
    /// </summary>
    private static string QuoteArg(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Validates each staged config file after running it through the schema migrator. A file that
    /// deserializes to null is validated as new T(). Migrated text is written back, so later copies
    /// use it.
    /// </summary>
    private sealed class ImportValidationStore
    {
        private readonly string _root;
        public ImportValidationStore(string root) { _root = root; }
        public void Validate<T>(string fileName) where T : new()
        {
            var path = Path.Combine(_root, fileName);
            if (!File.Exists(path)) throw new InvalidDataException("Export configuration is missing: " + fileName);
            var text = File.ReadAllText(path);
            var migrated = SchemaMigrator.Migrate(fileName, text);
            var value = JsonSerializer.Deserialize<T>(migrated, JsonDefaults.Options);
            SchemaValidator.Validate(value ?? new T());
            if (!string.Equals(text, migrated, StringComparison.Ordinal)) File.WriteAllText(path, migrated, new System.Text.UTF8Encoding(false));
        }
    }
}
