/*
 * Resolves the data root and derives the config, repository, backup, log and temp folders beneath
 * it. EnsureLayout creates any that are missing and, on Windows only, rewrites their access rules
 * through WindowsDataAcl on every call.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GitManager.Core;

public sealed class GitManagerPaths
{
    public GitManagerPaths(string? dataRoot = null)
    {
        // An explicit argument wins over the GITMANAGER_DATA_ROOT variable, which wins over the
        // fixed default, and GetFullPath makes a relative value absolute.
        DataRoot = Path.GetFullPath(dataRoot ?? Environment.GetEnvironmentVariable("GITMANAGER_DATA_ROOT") ?? @"C:\GitManager");
        ConfigRoot = Path.Combine(DataRoot, "config");
        RepositoryRoot = Path.Combine(DataRoot, "repos");
        BackupRoot = Path.Combine(DataRoot, "backups");
        LogRoot = Path.Combine(DataRoot, "logs");
        TempRoot = Path.Combine(DataRoot, "temp");
    }

    public string DataRoot { get; }
    public string ConfigRoot { get; }
    public string RepositoryRoot { get; }
    public string BackupRoot { get; }
    public string LogRoot { get; }
    public string TempRoot { get; }

    public void EnsureLayout()
    {
        foreach (var path in new[] { DataRoot, ConfigRoot, RepositoryRoot, BackupRoot, LogRoot, TempRoot })
            Directory.CreateDirectory(path);
        if (OperatingSystem.IsWindows())
            WindowsDataAcl.Apply(this);
    }
}
