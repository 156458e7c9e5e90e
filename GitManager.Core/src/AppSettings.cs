/*
 * Holds appsettings.json: the development switch, the default branch, the Git executable, the
 * resolved data folders, and the HTTP, HTTPS, log and backup sections. The defaults pass
 * SchemaValidator, so a new data root starts with HTTPS on port 443 and a self-signed certificate.
 */
namespace GitManager.Core;

public sealed class AppSettings
{
    public int SchemaVersion { get; set; } = 1;
    public bool DevelopmentMode { get; set; } = true;
    public string DefaultBranch { get; set; } = "main";
    /// <summary>
    /// Empty means GitRuntimeManager falls back to GITMANAGER_GIT_PATH and then to discovery.
    /// </summary>
    public string GitExecutablePath { get; set; } = "";
    /// <summary>
    /// SettingsService overwrites the four roots with the resolved paths on every load.
    /// </summary>
    public string DataRoot { get; set; } = "";
    public string RepositoryRoot { get; set; } = "";
    public string BackupRoot { get; set; } = "";
    public string LogRoot { get; set; } = "";
    public HttpSettings Http { get; set; } = new();
    public HttpsSettings Https { get; set; } = new();
    public LogSettings Log { get; set; } = new();
    public BackupSettings Backup { get; set; } = new();
}

public sealed class HttpSettings
{
    public bool Enabled { get; set; }
    public int Port { get; set; } = 80;
    public string ListenAddress { get; set; } = "*";
    /// <summary>
    /// The request limits apply to HTTP and HTTPS alike; 2 GiB bounds one push.
    /// </summary>
    public long MaxRequestBodyBytes { get; set; } = 2L * 1024 * 1024 * 1024;
    public int MaxConcurrentRequests { get; set; } = 16;
    public int RequestTimeoutMinutes { get; set; } = 60;
}

public sealed class HttpsSettings
{
    public bool Enabled { get; set; } = true;
    public int Port { get; set; } = 443;
    public string ListenAddress { get; set; } = "*";
    /// <summary>
    /// "selfSigned" (DevelopmentMode only) or "pfx".
    /// </summary>
    public string CertificateMode { get; set; } = "selfSigned";
    public string PfxPath { get; set; } = "";
    /// <summary>
    /// The PFX password as SecretProtector.Protect returns it, never in plain text.
    /// </summary>
    public string EncryptedPfxPassword { get; set; } = "";
}

public sealed class LogSettings
{
    public int RetentionDays { get; set; } = 90;
}

public sealed class BackupSettings
{
    public int RetentionPerRepository { get; set; } = 10;
}
