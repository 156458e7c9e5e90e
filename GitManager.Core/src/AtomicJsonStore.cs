/*
 * Reads and writes configuration JSON files in the config folder under one cross-process lock file
 * in the temp folder. Reads go through SchemaMigrator, which stamps a missing version, and
 * SchemaValidator, which rejects unsupported versions and bad settings. A file that was migrated
 * is rewritten at once. Single writes go to a flushed temp file that then replaces the target.
 * SaveMany stages every file first and restores the originals if a commit fails. Public methods
 * take the lock themselves, while the internal Locked variants expect the caller to hold it
 * through ExecuteLocked.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace GitManager.Core;

public sealed class AtomicJsonStore
{
    private readonly GitManagerPaths _paths;
    /// <summary>
    /// Creating the folders here means the temp folder holding the lock file exists before the
    /// first call.
    /// </summary>
    public AtomicJsonStore(GitManagerPaths paths) { _paths = paths; _paths.EnsureLayout(); }

    /// <summary>
    /// A missing file is created from new T() and returned, so later reads find a file.
    /// </summary>
    public T Load<T>(string fileName) where T : new()
    {
        ValidateFileName(fileName);
        var path = Path.Combine(_paths.ConfigRoot, fileName);
        return WithLock(() =>
        {
            if (!File.Exists(path))
            {
                var value = new T();
                SaveCore(fileName, value);
                return value;
            }
            var json = File.ReadAllText(path, Encoding.UTF8);
            var migrated = SchemaMigrator.Migrate(fileName, json);
            var parsed = JsonSerializer.Deserialize<T>(migrated, JsonDefaults.Options) ?? new T();
            SchemaValidator.Validate(parsed);
            // Ordinal comparison is the migration signal, because the migrator returns its input
            // unchanged when schemaVersion is already 1. Example: a file holding only {"port":80}
            // gets schemaVersion 1, its text differs, and the typed value is saved back.
            if (!string.Equals(json, migrated, StringComparison.Ordinal)) SaveCore(fileName, parsed);
            return parsed;
        });
    }

    public void Save<T>(string fileName, T value)
    {
        ValidateFileName(fileName);
        // Validation runs before the lock, so an invalid value throws without waiting on or
        // touching any file.
        SchemaValidator.Validate(value);
        WithLock(() => SaveCore(fileName, value));
    }

    public void SaveMany(params (string FileName, object Value)[] values)
    {
        if (values is null || values.Length == 0) throw new ArgumentException("At least one configuration value is required.", nameof(values));
        // Every entry is checked before locking, so one bad entry stops the whole batch before
        // anything is written.
        foreach (var (fileName, value) in values)
        {
            ValidateFileName(fileName);
            SchemaValidator.Validate(value);
        }
        WithLock(() => SaveManyCore(values));
    }

    /// <summary>
    /// Reads, updates and saves under one lock, so no other writer can get in between the read and
    /// the save. A migrated value needs no separate rewrite here, because the result is always
    /// saved.
    /// </summary>
    public T Update<T>(string fileName, Func<T, T> updater) where T : new()
    {
        ValidateFileName(fileName);
        ArgumentNullException.ThrowIfNull(updater);
        return WithLock(() =>
        {
            var path = Path.Combine(_paths.ConfigRoot, fileName);
            T current;
            if (!File.Exists(path))
            {
                current = new T();
            }
            else
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                current = JsonSerializer.Deserialize<T>(SchemaMigrator.Migrate(fileName, json), JsonDefaults.Options) ?? new T();
                SchemaValidator.Validate(current);
            }
            // A null result throws before saving and leaves the file as it was.
            var result = updater(current) ?? throw new InvalidDataException("Configuration updater returned null.");
            SchemaValidator.Validate(result);
            SaveCore(fileName, result);
            return result;
        });
    }

    /// <summary>
    /// Inside the action use only the Locked variants. Load, Save, SaveMany or Update would open
    /// the exclusive lock file a second time and keep retrying until the 30-second timeout.
    /// </summary>
    internal T ExecuteLocked<T>(Func<T> action) { return WithLock(action); }

    /// <summary>
    /// Same steps as Load without locking; the caller must already hold the lock.
    /// </summary>
    internal T LoadLocked<T>(string fileName) where T : new()
    {
        ValidateFileName(fileName);
        var path = Path.Combine(_paths.ConfigRoot, fileName);
        if (!File.Exists(path)) { var value = new T(); SaveCore(fileName, value); return value; }
        var json = File.ReadAllText(path, Encoding.UTF8);
        var migrated = SchemaMigrator.Migrate(fileName, json);
        var parsed = JsonSerializer.Deserialize<T>(migrated, JsonDefaults.Options) ?? new T();
        SchemaValidator.Validate(parsed);
        if (!string.Equals(json, migrated, StringComparison.Ordinal)) SaveCore(fileName, parsed);
        return parsed;
    }

    internal void SaveLocked<T>(string fileName, T value) { ValidateFileName(fileName); SchemaValidator.Validate(value); SaveCore(fileName, value); }

    internal void SaveManyLocked(params (string FileName, object Value)[] values)
    {
        if (values is null || values.Length == 0) throw new ArgumentException("At least one configuration value is required.", nameof(values));
        foreach (var (fileName, value) in values) { ValidateFileName(fileName); SchemaValidator.Validate(value); }
        SaveManyCore(values);
    }

    /// <summary>
    /// The JSON is flushed to disk as name.json.tmp before the target is touched. File.Replace then
    /// swaps it in and keeps the previous content as name.json.bak, or File.Move places it when no
    /// target exists yet.
    /// </summary>
    private void SaveCore<T>(string fileName, T value)
    {
        Directory.CreateDirectory(_paths.ConfigRoot);
        var target = Path.Combine(_paths.ConfigRoot, fileName);
        var temp = target + ".tmp";
        var backup = target + ".bak";
        var json = JsonSerializer.Serialize(value, JsonDefaults.Options);
        WriteDurableText(temp, json);
        if (File.Exists(target))
        {
            File.Copy(target, backup, true);
            File.Replace(temp, target, backup, true);
        }
        else File.Move(temp, target, true);
    }
    /// <summary>
    /// Two-phase batch. First every value is written to a temp file and every existing target is
    /// copied to a backup. Then the temp files are swapped in. The per-call id in the side-file
    /// names keeps them apart from other batches. Example: saving existing a.json and new b.json;
    /// if moving b.json fails, a.json is restored from its backup.
    /// </summary>
    private void SaveManyCore((string FileName, object Value)[] values)
    {
        Directory.CreateDirectory(_paths.ConfigRoot);
        var operationId = Guid.NewGuid().ToString("N");
        var prepared = new List<PreparedFile>(values.Length);
        var committed = new List<PreparedFile>(values.Length);
        try
        {
            foreach (var (fileName, value) in values)
            {
                var target = Path.Combine(_paths.ConfigRoot, fileName);
                var temp = target + ".tmp-" + operationId;
                var backup = target + ".bak-" + operationId;
                var json = JsonSerializer.Serialize(value, value.GetType(), JsonDefaults.Options);
                WriteDurableText(temp, json);
                if (File.Exists(target)) File.Copy(target, backup, true);
                // HadOriginal is taken after the copy, so it tells rollback whether to restore a
                // backup or delete a new file.
                prepared.Add(new PreparedFile(target, temp, backup, File.Exists(target)));
            }
            foreach (var item in prepared)
            {
                // No backup path is passed because the first phase already copied the original.
                if (item.HadOriginal) File.Replace(item.TempPath, item.Path, null, true);
                else File.Move(item.TempPath, item.Path, true);
                committed.Add(item);
            }
        }
        catch
        {
            // Only committed files are undone, newest first. A failed restore is swallowed so the
            // others are still tried, and the first exception is then rethrown.
            foreach (var item in committed.AsEnumerable().Reverse())
            {
                try
                {
                    if (item.HadOriginal && File.Exists(item.BackupPath))
                    {
                        File.Delete(item.Path);
                        File.Move(item.BackupPath, item.Path, true);
                    }
                    else if (!item.HadOriginal && File.Exists(item.Path)) File.Delete(item.Path);
                }
                catch { }
            }
            throw;
        }
        finally
        {
            // Runs after any rollback, on success or failure, so backups are deleted only once
            // rollback no longer needs them.
            foreach (var item in prepared)
            {
                try { if (File.Exists(item.TempPath)) File.Delete(item.TempPath); if (File.Exists(item.BackupPath)) File.Delete(item.BackupPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark. Flush(true) pushes the bytes to disk before the
    /// caller swaps the file in.
    /// </summary>
    private static void WriteDurableText(string path, string content)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content); writer.Flush(); stream.Flush(true);
    }

    /// <summary>
    /// Disposing the lock stream releases the lock when the action ends, even if it throws.
    /// </summary>
    private T WithLock<T>(Func<T> action)
    {
        using var _ = AcquireFileLock(Path.Combine(_paths.TempRoot, "config.lock"), TimeSpan.FromSeconds(30));
        return action();
    }
    private void WithLock(Action action) => WithLock(() => { action(); return true; });
    /// <summary>
    /// Only a bare name ending in .json, in any case, passes. Example: "sub/a.json" yields
    /// GetFileName "a.json", which differs, so it is rejected, while "A.JSON" is accepted.
    /// </summary>
    private static void ValidateFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName || !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Configuration file name is invalid.", nameof(fileName));
    }

    private sealed record PreparedFile(string Path, string TempPath, string BackupPath, bool HadOriginal);

    /// <summary>
    /// Opens the lock file with FileShare.None, and that open handle is the lock until the stream
    /// is disposed. A failed open is retried every 50 ms until the deadline, about 600 tries for 30
    /// seconds. After that the last IOException is wrapped in a timeout error.
    /// </summary>
    internal static FileStream AcquireFileLock(string path, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(50); }
            catch (IOException ex) { throw new IOException("Timed out waiting for file lock: " + path, ex); }
        }
    }
}

internal static class SchemaValidator
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// Uses reflection to check any type with an int SchemaVersion property against version 1, and
    /// applies the settings rules only to AppSettings. Other types pass unchanged.
    /// </summary>
    public static void Validate<T>(T value)
    {
        if (value is null) throw new InvalidDataException("Configuration value may not be null.");
        var type = value.GetType();
        if (type.GetProperty("SchemaVersion")?.PropertyType == typeof(int) && (int)(type.GetProperty("SchemaVersion")!.GetValue(value) ?? 0) != CurrentVersion) throw new InvalidDataException($"{type.Name} schema version {(int)type.GetProperty("SchemaVersion")!.GetValue(value)!} is not supported. Current version is {CurrentVersion}.");
        if (value is AppSettings settings) ValidateSettings(settings);
    }
    private static void ValidateSettings(AppSettings settings)
    {
        ValidatePort(settings.Http.Port, "HTTP");
        ValidatePort(settings.Https.Port, "HTTPS");
        if (settings.Http.MaxRequestBodyBytes <= 0) throw new InvalidDataException("HTTP max request body size must be positive.");
        if (settings.Http.MaxConcurrentRequests is < 1 or > 1024) throw new InvalidDataException("HTTP max concurrent requests must be between 1 and 1024.");
        if (settings.Http.RequestTimeoutMinutes is < 1 or > 1440) throw new InvalidDataException("HTTP request timeout must be between 1 and 1440 minutes.");
        GitRepositoryPath.ValidateBranchName(settings.DefaultBranch);
        ValidateListenAddress(settings.Http.ListenAddress, "HTTP");
        ValidateListenAddress(settings.Https.ListenAddress, "HTTPS");
        // Example: with DevelopmentMode false and Http.Enabled true, this throws even when HTTPS
        // is valid.
        if (settings.Http.Enabled && !settings.DevelopmentMode) throw new InvalidDataException("HTTP is only allowed in DevelopmentMode.");
        if (!settings.Https.Enabled && !settings.DevelopmentMode) throw new InvalidDataException("HTTPS must be enabled outside DevelopmentMode.");
        if (!settings.DevelopmentMode)
        {
            // && binds tighter than ||, so this fails when any enabled listener uses port 0. A
            // disabled listener may keep port 0.
            if (settings.Http.Enabled && settings.Http.Port == 0 || settings.Https.Enabled && settings.Https.Port == 0) throw new InvalidDataException("Production listeners must use fixed non-zero ports.");
        }
        // Matching ignores case, so "PFX" passes. Outside DevelopmentMode only pfx is accepted.
        if (!string.Equals(settings.Https.CertificateMode, "pfx", StringComparison.OrdinalIgnoreCase) && !string.Equals(settings.Https.CertificateMode, "selfSigned", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("HTTPS certificate mode must be pfx or selfSigned.");
        if (!settings.DevelopmentMode && !string.Equals(settings.Https.CertificateMode, "pfx", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Self-signed HTTPS certificates are only allowed in DevelopmentMode.");
    }
    private static void ValidatePort(int port, string protocol) { if (port is < 0 or > 65535) throw new InvalidDataException(protocol + " port must be between 0 and 65535."); }
    private static void ValidateListenAddress(string address, string protocol) { if (string.IsNullOrWhiteSpace(address) || (address != "*" && address != "0.0.0.0" && address != "::" && !System.Net.IPAddress.TryParse(address, out _))) throw new InvalidDataException(protocol + " listen address must be an IP address or wildcard."); }
}

internal static class SchemaMigrator
{
    /// <summary>
    /// Returns the text unchanged when schemaVersion is 1. A missing version is added as 1 and the
    /// object is re-serialized, which changes the text and makes Load rewrite the file. The literal
    /// null throws, a string or fractional version fails the integer check, and any other integer
    /// throws.
    /// </summary>
    public static string Migrate(string fileName, string json)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(json)?.AsObject() ?? throw new InvalidDataException(fileName + " must contain a JSON object.");
        if (node["schemaVersion"] is null)
        {
            node["schemaVersion"] = 1;
            return node.ToJsonString(JsonDefaults.Options);
        }
        if (node["schemaVersion"] is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue<int>(out var version)) throw new InvalidDataException(fileName + " schemaVersion must be an integer.");
        if (version != 1) throw new InvalidDataException($"{fileName} schema version {version} has no registered migration.");
        return json;
    }
}

[SupportedOSPlatform("windows")]
internal static class WindowsDataAcl
{
    /// <summary>
    /// The config folder gets the delete set, which has Delete but lacks ExecuteFile and
    /// DeleteSubdirectoriesAndFiles. Every other folder gets the execute set plus
    /// DeleteSubdirectoriesAndFiles.
    /// </summary>
    public static void Apply(GitManagerPaths paths)
    {
        const FileSystemRights write = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes;
        const FileSystemRights delete = write | FileSystemRights.Delete | FileSystemRights.ReadPermissions;
        const FileSystemRights execute = write | FileSystemRights.ReadPermissions | FileSystemRights.ExecuteFile;
        ApplyDirectory(paths.DataRoot, FileSystemRights.ListDirectory | execute | FileSystemRights.DeleteSubdirectoriesAndFiles);
        ApplyDirectory(paths.ConfigRoot, FileSystemRights.ListDirectory | delete);
        ApplyDirectory(paths.RepositoryRoot, FileSystemRights.ListDirectory | execute | FileSystemRights.DeleteSubdirectoriesAndFiles);
        ApplyDirectory(paths.BackupRoot, FileSystemRights.ListDirectory | execute | FileSystemRights.DeleteSubdirectoriesAndFiles);
        ApplyDirectory(paths.LogRoot, FileSystemRights.ListDirectory | execute | FileSystemRights.DeleteSubdirectoriesAndFiles);
        ApplyDirectory(paths.TempRoot, FileSystemRights.ListDirectory | execute | FileSystemRights.DeleteSubdirectoriesAndFiles);
    }
    private static void ApplyDirectory(string path, FileSystemRights serviceRights)
    {
        var security = new DirectorySecurity();
        // Protecting the rules drops everything inherited from the parent. After SetAccessControl
        // only the entries added below apply, and subfolders and files inherit them.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        const PropagationFlags propagation = PropagationFlags.None;
        Add(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), serviceRights, inheritance, propagation);
        Add(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, inheritance, propagation);
        // Under the user's temp path the current user also gets full control. A failure reading
        // the identity is ignored.
        if (IsTemporaryTestRoot(path))
        {
            try
            {
                if (WindowsIdentity.GetCurrent().User is { } user)
                    Add(security, user, FileSystemRights.FullControl, inheritance, propagation);
            }
            catch { }
        }
        new DirectoryInfo(path).SetAccessControl(security);
    }

    private static bool IsTemporaryTestRoot(string path) => path.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase);
    private static void Add(DirectorySecurity security, IdentityReference identity, FileSystemRights rights, InheritanceFlags inheritance, PropagationFlags propagation)
        => security.AddAccessRule(new FileSystemAccessRule(identity, rights, inheritance, propagation, AccessControlType.Allow));
}
