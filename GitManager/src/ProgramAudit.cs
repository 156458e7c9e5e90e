/*
 * Writes the one management audit record that every console command leaves: the command name, its
 * result, the Windows or login user that ran it, and the exception when it failed. It goes to the
 * audit log of the command's data root with that root's retention setting.
 */
using GitManager.Core;

namespace GitManager;

public static partial class Program
{
    private static void WriteManagementAudit(string? dataRoot, string command, string result, Exception? exception)
    {
        try
        {
            var paths = new GitManagerPaths(dataRoot);
            var settings = new SettingsService(paths, new AtomicJsonStore(paths)).Load();
            new AuditLogger(paths.LogRoot, settings.Log.RetentionDays).Write("Management", command, result, exception?.Message, user: Environment.UserName, exception: exception);
        }
        catch (Exception auditException)
        {
            // A broken audit log must not change the command's own exit code.
            StartupTrace.Write("Unable to write the management audit record.", auditException);
        }
    }
}
