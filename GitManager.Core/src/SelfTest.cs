/*
 * Runs an end-to-end smoke check against a fresh data root. It writes development settings with
 * HTTPS and a self-signed certificate mode, adds a test user with write access to sample.git,
 * checks that a Git smart-HTTP route parses, and makes sure the Git runtime is available. Returns
 * 0 when the runtime is ready and 2 when it is not. A route parse failure throws instead.
 */
namespace GitManager.Core;

public static class SelfTest
{
    public static async Task<int> RunAsync(string? dataRoot = null, CancellationToken cancellationToken = default)
    {
        // When no root is given, a unique directory under the temp path is used so separate runs
        // do not share state.
        dataRoot ??= Path.Combine(Path.GetTempPath(), "GitManagerSelfTest-" + Guid.NewGuid().ToString("N"));
        var paths = new GitManagerPaths(dataRoot);
        paths.EnsureLayout();
        var store = new AtomicJsonStore(paths);

        var settings = new SettingsService(paths, store);
        var appSettings = settings.Load();
        appSettings.DevelopmentMode = true;
        appSettings.Http.Port = 0;
        appSettings.Https.Enabled = true;
        appSettings.Https.Port = 0;
        appSettings.Https.CertificateMode = "selfSigned";
        settings.Save(appSettings);

        var userService = new UserService(store);
        var user = userService.AddOrUpdateUser("selftest", "Self Test", "password", true);
        var permissions = new PermissionService(store);
        permissions.SaveAcl(new AclDocument
        {
            Repositories = new List<RepositoryAcl>
            {
                new RepositoryAcl
                {
                    Repo = "sample.git",
                    Entries = new List<AclEntry> { new AclEntry { SubjectType = "user", SubjectId = user.Id, Permission = PermissionLevel.write } }
                }
            }
        });

        // The error text from the parse becomes the exception message.
        if (!GitRepositoryPath.TryParseHttpRoute("/sample.git/info/refs", "git-upload-pack", "GET", out _, out var error))
        {
            throw new InvalidOperationException(error);
        }

        var runtime = await new GitRuntimeManager(paths).EnsureRuntimeAsync(cancellationToken);
        return runtime.Ready ? 0 : 2;
    }
}
