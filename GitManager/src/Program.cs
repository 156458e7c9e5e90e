/*
 * Decides from the command line whether the process becomes the WPF management window or a console
 * command runner. With no arguments, or with only --ui or --elevated-ui, Main takes a named
 * per-session mutex so that only one window runs. A plain start without admin rights relaunches
 * itself through UAC with --elevated-ui; otherwise Main runs the WPF message loop until the main
 * window closes. Any other arguments attach a console and go to RunCommandAsync, which dispatches
 * through RunCommandCoreAsync and writes one management audit record per command with its outcome.
 * The two mutex fields are shared between acquire and release, and the unelevated parent releases
 * the mutex before it exits so that the elevated child, which waits up to ten seconds, can take it
 * over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
#if WINDOWS
using System.Windows;
using System.Windows.Media;
#endif
using GitManager.Core;
#if WINDOWS
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
#endif

namespace GitManager;

/// <summary>
/// Single-file executable entry point for the service and WPF management application.
/// </summary>
public static partial class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so separate user sessions do not
    /// block each other.
    /// </summary>
    private const string GuiMutexName = @"Local\GitManager.Gui.SingleInstance";
    /// <summary>
    /// ReleaseGuiInstance checks both this handle and _guiMutexOwned, so it releases only a mutex
    /// that this process actually acquired.
    /// </summary>
    private static Mutex? _guiMutex;
    private static bool _guiMutexOwned;

    /// <summary>
    /// These Win32 calls are used only by ActivateExistingGuiWindow, to bring the first instance's
    /// window forward when a second launch loses the mutex.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// This is the Win32 SW_RESTORE command: it shows the window and restores it from minimized to
    /// its normal size and position.
    /// </summary>
    private const int ShowWindowNormal = 9;

    /// <summary>
    /// WPF needs a single-threaded apartment thread, so Main is marked STA for the GUI branch.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The raw argument list is traced before any parsing, so a start that fails early can
        // still be diagnosed from the startup log.
        StartupTrace.Write(
            $"Main entered. args={string.Join(" ", args)} path={Environment.ProcessPath}");
        // --ui and --elevated-ui count only as the sole argument. With any other argument
        // alongside them, the process takes the command path, where RunCommandCoreAsync returns 64
        // for them.
        var uiMode = args.Length == 1 && args[0].Equals("--ui", StringComparison.OrdinalIgnoreCase);
        var elevatedUiMode = args.Length == 1 && args[0].Equals("--elevated-ui", StringComparison.OrdinalIgnoreCase);
#if WINDOWS
        if (args.Length == 0 || uiMode || elevatedUiMode)
        {
            // An elevated child waits for the parent's handoff; a first start tries once without
            // waiting.
            if (!TryAcquireGuiInstance(elevatedUiMode))
            {
                StartupTrace.Write("Another GitManager management window is already running.");
                // The losing process exits with 0 after trying to bring the existing window
                // forward, so a second launch is not treated as an error.
                ActivateExistingGuiWindow();
                return 0;
            }
            // On non-Windows hosts the process is treated as administrator, which skips elevation.
            var isAdministrator = !OperatingSystem.IsWindows() || IsAdministrator();
            StartupTrace.Write(
                $"GUI startup requested. administrator={isAdministrator} diagnosticsUi={uiMode} elevatedUi={elevatedUiMode}");
            // Only a plain start with no arguments elevates. --ui runs unelevated for diagnostics,
            // and --elevated-ui never relaunches, so an elevated child that is still not an
            // administrator cannot start a loop.
            if (OperatingSystem.IsWindows() && !isAdministrator && !uiMode && !elevatedUiMode)
            {
                StartupTrace.Write("Elevation required. Launching elevated child process.");
                try
                {
                    // The finally block releases the mutex so that the elevated child, waiting in
                    // TryAcquireGuiInstance, can take it. This process reports 0 as soon as the
                    // child starts, whatever the child does later.
                    return RelaunchElevated();
                }
                finally
                {
                    ReleaseGuiInstance();
                }
            }
            // Software rendering is set before the App and the window exist, so it applies to
            // them.
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            StartupTrace.Write("WPF software rendering enabled.");
            var wpfApp = new App();
            // The handlers are attached before MainWindow is constructed, so failures during
            // construction and in the message loop reach the startup trace.
            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
                StartupTrace.Write("AppDomain unhandled exception.", eventArgs.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
            {
                StartupTrace.Write("Unobserved task exception.", eventArgs.Exception);
                // Marking unobserved task exceptions as observed keeps them from escalating; they
                // are only logged.
                eventArgs.SetObserved();
            };
            wpfApp.DispatcherUnhandledException += (_, eventArgs) =>
            {
                StartupTrace.Write("WPF dispatcher unhandled exception.", eventArgs.Exception);
                // Setting Handled to true keeps the UI running after a dispatcher exception; the
                // error is recorded only in the startup trace.
                eventArgs.Handled = true;
            };
            wpfApp.Exit += (_, _) => StartupTrace.Write("WPF application exited.");
            // The application shuts down when MainWindow closes, even if other windows remain
            // open.
            wpfApp.ShutdownMode = ShutdownMode.OnMainWindowClose;
            StartupTrace.Write("WPF App initialized.");
            var window = new MainWindow();
            wpfApp.MainWindow = window;
            StartupTrace.Write("MainWindow created. Entering WPF message loop.");
            try
            {
                // Run blocks until shutdown, and its exit code becomes the process exit code.
                return wpfApp.Run(window);
            }
            finally
            {
                StartupTrace.Write("WPF message loop returned.");
                // The mutex is released only after the message loop ends, so a new launch can
                // succeed once the window has closed.
                ReleaseGuiInstance();
            }
        }
#endif

        // The console is attached before the command runs, because every command reports its
        // results through Console.
        CliConsole.Attach();
        // Blocking on the task keeps Main synchronous, which the STA attribute and the GUI branch
        // need.
        return RunCommandAsync(args).GetAwaiter().GetResult();
    }

    private static async Task<int> RunCommandAsync(string[] args)
    {
        // --data-root may be absent; null is passed unchanged to GitManagerPaths and to the audit
        // writer.
        var dataRoot = GetOption(args, "--data-root");
        // The command name is resolved before the command runs, so the audit record has a name
        // even when the command throws.
        var command = DescribeCommand(args);
        try
        {
            var result = await RunCommandCoreAsync(args, dataRoot);
            // Any nonzero result is audited as error. That includes 64 when no command was
            // recognized and 2 when the runtime check finishes but is not ready.
            WriteManagementAudit(dataRoot, command, result == 0 ? "success" : "error", null);
            return result;
        }
        catch (Exception exception)
        {
            // On an exception, the exception is handed to the audit record, only its message goes
            // to stderr, and the exit code is 1.
            WriteManagementAudit(dataRoot, command, "error", exception);
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static async Task<int> RunCommandCoreAsync(string[] args, string? dataRoot)
    {
        // Flags are matched case-sensitively and tested in this fixed order, so when several
        // command flags are present, the first branch below wins.
        if (args.Contains("--service"))
        {
            using var cts = new CancellationTokenSource();
            // Ctrl+C cancels the token instead of ending the process, which lets
            // ServiceMode.RunAsync stop on its own.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            return await ServiceMode.RunAsync(dataRoot, cts.Token);
        }

        if (args.Contains("--git-check") || args.Contains("--runtime-check"))
        {
            RequireAdministrator();
            var paths = new GitManagerPaths(dataRoot);
            var runtime = new GitRuntimeManager(paths);
            var status = await runtime.EnsureRuntimeAsync();
            Console.WriteLine(JsonSerializer.Serialize(status, JsonDefaults.Options));
            // Exit code 2 means the runtime check finished but reported that the runtime is not
            // ready.
            return status.Ready ? 0 : 2;
        }

        if (args.Contains("--self-test"))
        {
            RequireAdministrator();
            return await SelfTest.RunAsync(dataRoot);
        }

        if (args.Contains("--status"))
        {
            RequireAdministrator();
            var paths = new GitManagerPaths(dataRoot);
            try
            {
                // The running service is asked over IPC first. A successful reply carrying a JSON
                // element is wrapped with serviceReachable set to true.
                var response = await new IpcClient().SendAsync(
                    "GetServiceStatus", null, paths.DataRoot);
                if (response.Success && response.Data is JsonElement element)
                {
                    var live = element.Deserialize<ServiceStatus>(JsonDefaults.Options)
                        ?? throw new InvalidDataException("IPC service returned invalid status data.");
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        serviceReachable = true,
                        serviceStatus = live
                    }, JsonDefaults.Options));
                    return 0;
                }
            }
            catch
            {
                // The offline server status below is only a fallback diagnostic source.
            }

            // This is reached when IPC throws, fails or returns no JSON element. The status then
            // comes from a locally built HttpGitServer and is marked unreachable, and the exit
            // code is still 0.
            var offlineStatus = new HttpGitServer(paths).GetStatus();
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                serviceReachable = false,
                serviceStatus = offlineStatus
            }, JsonDefaults.Options));
            return 0;
        }

        if (args.Contains("--init-admin"))
        {
            RequireAdministrator();
            // EnsureOfflineManagement has ServiceActivityGuard require a stopped service before
            // the stored user data is edited directly.
            EnsureOfflineManagement(dataRoot);
            var username = Required(args, "--username");
            // The password comes from a hidden prompt or from stdin, never from the argument list.
            var password = RequiredSecret(args, "--password");
            // The username doubles as the display name, and the final true argument makes the user
            // an admin.
            new UserService(new AtomicJsonStore(new GitManagerPaths(dataRoot))).AddOrUpdateUser(username, username, password, true);
            Console.WriteLine("Admin user created or updated.");
            return 0;
        }

        if (args.Contains("--create-user"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            var username = Required(args, "--username");
            var password = RequiredSecret(args, "--password");
            var displayName = GetOption(args, "--display-name") ?? username;
            new UserService(new AtomicJsonStore(new GitManagerPaths(dataRoot))).AddOrUpdateUser(username, displayName, password, args.Contains("--admin"));
            Console.WriteLine("User created or updated.");
            return 0;
        }

        if (args.Contains("--create-token"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            var username = Required(args, "--username");
            var name = GetOption(args, "--name") ?? "token";
            // The default scopes are git:read and git:write. Entries are trimmed and empty ones
            // are dropped, so "git:read, ,git:write" yields two scopes.
            var scopes = (GetOption(args, "--scopes") ?? "git:read,git:write").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var result = new UserService(new AtomicJsonStore(new GitManagerPaths(dataRoot))).CreateToken(username, name, scopes);
            // Only the second item of CreateToken's result tuple is printed, and nothing else goes
            // to stdout.
            Console.WriteLine(result.Item2);
            return 0;
        }

        if (args.Contains("--disable-user"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            new UserService(new AtomicJsonStore(new GitManagerPaths(dataRoot))).SetUserEnabled(Required(args, "--username"), false);
            Console.WriteLine("User disabled.");
            return 0;
        }

        if (args.Contains("--enable-user"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            new UserService(new AtomicJsonStore(new GitManagerPaths(dataRoot))).SetUserEnabled(Required(args, "--username"), true);
            Console.WriteLine("User enabled.");
            return 0;
        }

        if (args.Contains("--delete-user"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            new UserService(new AtomicJsonStore(new GitManagerPaths(dataRoot))).DeleteUser(Required(args, "--username"));
            Console.WriteLine("User deleted.");
            return 0;
        }

        if (args.Contains("--revoke-token"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            new UserService(new AtomicJsonStore(new GitManagerPaths(dataRoot)))
                .RevokeToken(Required(args, "--token-id"));
            Console.WriteLine("Token revoked.");
            return 0;
        }

        if (args.Contains("--create-repo"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            var paths = new GitManagerPaths(dataRoot);
            var settingsLoader = new SettingsService(paths, new AtomicJsonStore(paths));
            var settings = settingsLoader.Load();
            // The new bare repository's initial branch comes from DefaultBranch in the saved
            // settings.
            await new RepositoryService(paths, new GitRuntimeManager(paths)).CreateBareAsync(Required(args, "--repo"), settings.DefaultBranch);
            Console.WriteLine("Repository created.");
            return 0;
        }

        if (args.Contains("--delete-repo"))
        {
            RequireAdministrator();
            var repo = Required(args, "--repo");
            // --confirm is required in addition to --repo and is passed to DeleteRepository
            // together with the name.
            var confirm = Required(args, "--confirm");
            var paths = new GitManagerPaths(dataRoot);
            new RepositoryService(paths, new GitRuntimeManager(paths)).DeleteRepository(repo, confirm);
            Console.WriteLine("Repository deleted.");
            return 0;
        }

        if (args.Contains("--rename-repo"))
        {
            RequireAdministrator();
            var paths = new GitManagerPaths(dataRoot);
            new RepositoryService(paths, new GitRuntimeManager(paths)).RenameRepository(Required(args, "--repo"), Required(args, "--new-repo"));
            Console.WriteLine("Repository renamed.");
            return 0;
        }

        if (args.Contains("--grant"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            var repo = Required(args, "--repo");
            var username = Required(args, "--username");
            var permission = Required(args, "--permission");
            GrantPermission(dataRoot, repo, username, permission);
            Console.WriteLine("Permission updated.");
            return 0;
        }

        if (args.Contains("--backup-repo"))
        {
            RequireAdministrator();
            var paths = new GitManagerPaths(dataRoot);
            var backupPath = await new BackupService(paths).CreateZipBackupAsync(Required(args, "--repo"), "manual");
            Console.WriteLine(backupPath);
            return 0;
        }

        if (args.Contains("--restore-backup"))
        {
            RequireAdministrator();
            var paths = new GitManagerPaths(dataRoot);
            new BackupService(paths).RestoreZipBackup(Required(args, "--backup-path"),
                Required(args, "--repo"), bool.Parse(GetOption(args, "--overwrite") ?? "false"));
            Console.WriteLine("Backup restored.");
            return 0;
        }

        if (args.Contains("--export-server"))
        {
            RequireAdministrator();
            var exportPath = await new BackupService(new GitManagerPaths(dataRoot)).ExportServerAsync(
                GetOption(args, "--export-path"), args.Contains("--include-logs"));
            Console.WriteLine(exportPath);
            return 0;
        }

        if (args.Contains("--import-server"))
        {
            RequireAdministrator();
            new BackupService(new GitManagerPaths(dataRoot)).ImportServer(
                Required(args, "--import-path"),
                bool.Parse(GetOption(args, "--overwrite") ?? "false"),
                !args.Contains("--keep-tokens"));
            Console.WriteLine("Server export imported.");
            return 0;
        }

        if (args.Contains("--fsck"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            var paths = new GitManagerPaths(dataRoot);
            Console.WriteLine(await new RepositoryService(paths, new GitRuntimeManager(paths)).FsckAsync(Required(args, "--repo")));
            return 0;
        }

        if (args.Contains("--gc"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            var paths = new GitManagerPaths(dataRoot);
            Console.WriteLine(await new RepositoryService(paths, new GitRuntimeManager(paths)).GcAsync(Required(args, "--repo")));
            return 0;
        }

        if (args.Contains("--set-listeners"))
        {
            RequireAdministrator();
            EnsureOfflineManagement(dataRoot);
            SetListeners(dataRoot, args);
            Console.WriteLine("Listener settings updated.");
            return 0;
        }

        if (args.Contains("--add-firewall-rules"))
        {
            RequireAdministrator();
            await UpdateFirewallRulesAsync(dataRoot, true);
            Console.WriteLine("Firewall rules added.");
            return 0;
        }

        if (args.Contains("--remove-firewall-rules"))
        {
            RequireAdministrator();
            await UpdateFirewallRulesAsync(dataRoot, false);
            Console.WriteLine("Firewall rules removed.");
            return 0;
        }

        if (args.Contains("--install-service"))
        {
            RequireAdministrator();
            await WindowsServiceManager.InstallAsync(Environment.ProcessPath ?? AppContext.BaseDirectory, dataRoot);
            return 0;
        }
        if (args.Contains("--uninstall-service"))
        {
            RequireAdministrator();
            await WindowsServiceManager.UninstallAsync();
            return 0;
        }
        if (args.Contains("--start-service"))
        {
            RequireAdministrator();
            // The service is started and stopped through sc.exe with a fixed service name.
            // RunCheckedAsync is used here, unlike the unchecked RunAsync used for firewall rule
            // deletes.
            await ProcessUtil.RunCheckedAsync("sc.exe", "start GitManagerService");
            Console.WriteLine("Windows service started.");
            return 0;
        }
        if (args.Contains("--stop-service"))
        {
            RequireAdministrator();
            await ProcessUtil.RunCheckedAsync("sc.exe", "stop GitManagerService");
            Console.WriteLine("Windows service stopped.");
            return 0;
        }

        // The pre-receive hook skips RequireAdministrator and the offline check. Following Git's
        // hook convention, it reads ref updates from stdin and reports on stderr, and its result
        // becomes the exit code.
        if (GetOption(args, "--hook") == "pre-receive")
        {
            // A missing --repo is passed on as an empty string.
            var repo = GetOption(args, "--repo") ?? "";
            var paths = new GitManagerPaths(dataRoot);
            var hook = new HookRunner(paths);
            return await hook.RunPreReceiveAsync(repo, Console.In, Console.Error);
        }

        // 64 is returned when no command flag matched, including --ui with extra arguments and a
        // --hook value other than pre-receive.
        return 64;
    }

    private static string DescribeCommand(string[] args)
    {
        // This list is used only for the audit record. The first entry that appears anywhere in
        // args, ignoring case, names the command; for example, "--grant --repo x" is recorded as
        // "--grant", and no match gives "unknown".
        var knownCommands = new[]
        {
            "--service", "--git-check", "--runtime-check", "--self-test", "--status",
            "--init-admin", "--create-user", "--create-token", "--disable-user",
            "--enable-user", "--delete-user", "--revoke-token", "--create-repo",
            "--delete-repo", "--rename-repo", "--grant", "--backup-repo", "--restore-backup",
            "--fsck", "--gc", "--set-listeners", "--add-firewall-rules", "--remove-firewall-rules",
            "--install-service", "--uninstall-service", "--start-service", "--stop-service",
            "--export-server", "--import-server", "--hook"
        };
        return knownCommands.FirstOrDefault(x => args.Contains(x, StringComparer.OrdinalIgnoreCase)) ?? "unknown";
    }

    private static void GrantPermission(string dataRoot, string repo, string username, string permission)
    {
        var store = new AtomicJsonStore(new GitManagerPaths(dataRoot));
        var users = new UserService(store).LoadUsers();
        // Usernames are compared in normalized form, so the lookup follows NameNormalizer's rules
        // rather than the exact spelling typed.
        var user = users.Users.FirstOrDefault(x => x.NormalizedUsername == NameNormalizer.Normalize(username))
            ?? throw new InvalidOperationException("User not found.");
        // Permission names are parsed ignoring case, so "READ" and "read" both map to the same
        // PermissionLevel.
        if (!Enum.TryParse<PermissionLevel>(permission, true, out var level)) throw new InvalidOperationException("Permission must be none, read, write, or admin.");
        GitRepositoryPath.ValidateRepoName(repo);
        var permissions = new PermissionService(store);
        var acl = permissions.LoadAcl();
        // Repository entries are matched ignoring case, and a new RepositoryAcl is added when the
        // repository has none.
        var repositoryAcl = acl.Repositories.FirstOrDefault(x => x.Repo.Equals(repo, StringComparison.OrdinalIgnoreCase));
        if (repositoryAcl is null)
        {
            repositoryAcl = new RepositoryAcl { Repo = repo };
            acl.Repositories.Add(repositoryAcl);
        }
        // The user's existing entries are removed before one is added, so each repository keeps at
        // most one user entry per user. Granting "none" still stores an explicit entry with that
        // level.
        repositoryAcl.Entries.RemoveAll(x => x.SubjectType == "user" && x.SubjectId == user.Id);
        repositoryAcl.Entries.Add(new AclEntry { SubjectType = "user", SubjectId = user.Id, Permission = level });
        // The whole ACL is loaded, changed in memory and saved back as one object.
        permissions.SaveAcl(acl);
    }

    private static void EnsureOfflineManagement(string? dataRoot)
        => ServiceActivityGuard.EnsureStopped(new GitManagerPaths(dataRoot));

    private static void SetListeners(string? dataRoot, string[] args)
    {
        var paths = new GitManagerPaths(dataRoot);
        var atomic = new AtomicJsonStore(paths);
        var service = new SettingsService(paths, atomic);
        var settings = service.Load();
        // Each listener option is applied only when it is present, and all other settings stay as
        // loaded; for example, --http-port 8080 changes only Http.Port. A malformed value makes
        // bool.Parse or int.Parse throw before Save runs, so nothing is written.
        if (GetOption(args, "--http-enabled") is { } httpEnabled) settings.Http.Enabled = bool.Parse(httpEnabled);
        if (GetOption(args, "--http-port") is { } httpPort) settings.Http.Port = int.Parse(httpPort);
        if (GetOption(args, "--https-enabled") is { } httpsEnabled) settings.Https.Enabled = bool.Parse(httpsEnabled);
        if (GetOption(args, "--https-port") is { } httpsPort) settings.Https.Port = int.Parse(httpsPort);
        // A PFX path switches the certificate mode to pfx and requires the password through the
        // prompt or stdin. The password is stored only in its SecretProtector.Protect form.
        if (GetOption(args, "--pfx-path") is { } pfxPath)
        {
            settings.Https.PfxPath = pfxPath;
            settings.Https.CertificateMode = "pfx";
            settings.Https.EncryptedPfxPassword = SecretProtector.Protect(
                RequiredSecret(args, "--pfx-password"));
        }
        else if (HasOption(args, "--pfx-password") || args.Contains("--pfx-password-stdin"))
        {
            // Without a new path, --pfx-password-stdin alone replaces the stored password and sets
            // pfx mode. A bare --pfx-password also reaches this branch, but RequiredSecret rejects
            // it.
            settings.Https.CertificateMode = "pfx";
            settings.Https.EncryptedPfxPassword = SecretProtector.Protect(
                RequiredSecret(args, "--pfx-password"));
        }
        service.Save(settings);
    }

    private static async Task UpdateFirewallRulesAsync(string dataRoot, bool add)
    {
        var paths = new GitManagerPaths(dataRoot);
        var atomic = new AtomicJsonStore(paths);
        var settingsService = new SettingsService(paths, atomic);
        var settings = settingsService.Load();
        if (add)
        {
            // Both named rules are first deleted with the unchecked RunAsync, so a rule that does
            // not exist does not stop the command. Rules are then added only for enabled
            // listeners, which keeps reruns from stacking duplicates and drops the rule of a
            // listener that has been disabled.
            await ProcessUtil.RunAsync("netsh.exe", "advfirewall firewall delete rule name=\"GitManager HTTP\"");
            await ProcessUtil.RunAsync("netsh.exe", "advfirewall firewall delete rule name=\"GitManager HTTPS\"");
            if (settings.Http.Enabled)
                await ProcessUtil.RunCheckedAsync("netsh.exe",
                    $"advfirewall firewall add rule name=\"GitManager HTTP\" dir=in action=allow protocol=TCP localport={settings.Http.Port}");
            if (settings.Https.Enabled)
                await ProcessUtil.RunCheckedAsync("netsh.exe",
                    $"advfirewall firewall add rule name=\"GitManager HTTPS\" dir=in action=allow protocol=TCP localport={settings.Https.Port}");
        }
        else
        {
            // Removal deletes both rule names whether or not the listeners are enabled.
            await ProcessUtil.RunAsync("netsh.exe", "advfirewall firewall delete rule name=\"GitManager HTTP\"");
            await ProcessUtil.RunAsync("netsh.exe", "advfirewall firewall delete rule name=\"GitManager HTTPS\"");
        }
    }

    private static string? GetOption(string[] args, string name)
    {
        // The loop stops one short of the end because an option needs a following value. A flag
        // given last returns null, so "--repo" as the final argument counts as missing, and the
        // first occurrence wins.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    /// <summary>
    /// HasOption checks only for presence, so it matches a name with or without a following value.
    /// </summary>
    private static bool HasOption(string[] args, string name)
        => args.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The thrown message names the option, and RunCommandAsync turns it into exit code 1.
    /// </summary>
    private static string Required(string[] args, string name)
        => GetOption(args, name) ?? throw new InvalidOperationException($"{name} is required.");

    private static string RequiredSecret(string[] args, string option)
    {
        // A secret option on the command line is refused whether or not a value follows it.
        if (HasOption(args, option))
        {
            throw new InvalidOperationException(
                $"{option} is not accepted on the command line because it can be exposed by process listings and shell history. " +
                $"Omit it for a secure prompt or use {option}-stdin.");
        }

        // The -stdin form reads exactly one line, which may be empty, unlike the interactive
        // prompt.
        if (args.Contains(option + "-stdin", StringComparer.OrdinalIgnoreCase))
        {
            if (!Console.IsInputRedirected)
                throw new InvalidOperationException($"{option}-stdin requires redirected standard input.");
            return Console.ReadLine()
                ?? throw new InvalidOperationException("Secret was not provided on standard input.");
        }

        // The interactive prompt is refused when stdin is redirected, because Console.ReadKey
        // throws without a console input.
        if (Console.IsInputRedirected)
            throw new InvalidOperationException($"Provide the secret with {option}-stdin when standard input is redirected.");
        // The prompt goes to stderr, so stdout carries only the command output.
        Console.Error.Write(option + ": ");
        var secret = ReadHiddenLine();
        Console.Error.WriteLine();
        if (string.IsNullOrEmpty(secret))
            throw new InvalidOperationException(option + " may not be empty.");
        return secret;
    }

    private static string ReadHiddenLine()
    {
        var builder = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            // Enter ends the input and Backspace removes the last character if there is one. Other
            // control keys, such as Tab or Escape, are ignored, and nothing is echoed.
            if (key.Key == ConsoleKey.Enter) return builder.ToString();
            if (key.Key == ConsoleKey.Backspace)
            {
                if (builder.Length > 0) builder.Length--;
                continue;
            }
            if (!char.IsControl(key.KeyChar)) builder.Append(key.KeyChar);
        }
    }

    private static void RequireAdministrator()
    {
        // Non-Windows hosts skip the check.
        if (!OperatingSystem.IsWindows()) return;
        // Under UAC, the Administrator role is present only in an elevated process token.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("This management command requires an elevated Administrator console.");
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

#if WINDOWS
    private static int RelaunchElevated()
    {
        try
        {
            // When ProcessPath is null, the main module's file name is used, and with neither
            // available the launch fails into the general catch below.
            var executable = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? throw new InvalidOperationException("Unable to locate GitManager.exe.");
            StartupTrace.Write("Starting UAC elevation.");
            // The runas verb with UseShellExecute shows the UAC prompt. The child receives only
            // --elevated-ui, so it skips elevation and waits for the mutex.
            var psi = new ProcessStartInfo(executable)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
                ArgumentList = { "--elevated-ui" }
            };
            var child = Process.Start(psi);
            StartupTrace.Write($"Elevated child started. childPid={child?.Id}");
            // This returns 0 as soon as the start call returns; the child's exit code is never
            // awaited, and a null child is only traced.
            return 0;
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Declining the UAC prompt arrives as a Win32Exception. The message box shows the
            // error and the startup log path, and the exit code is 1.
            StartupTrace.Write("Elevation failed or was cancelled.", exception);
            WpfMessageBox.Show(
                "GitManager 未能获得管理员权限，程序未启动。\n\n" +
                $"{exception.Message}\n\n启动日志：{StartupTrace.Path}",
                "GitManager 启动失败",
                WpfMessageBoxButton.OK,
                WpfMessageBoxImage.Error);
            return 1;
        }
        catch (Exception exception)
        {
            // Any other launch failure is reported the same way, with exit code 1.
            StartupTrace.Write("Elevation launch failed.", exception);
            WpfMessageBox.Show(
                "GitManager 启动失败。\n\n" +
                $"{exception.Message}\n\n启动日志：{StartupTrace.Path}",
                "GitManager 启动失败",
                WpfMessageBoxButton.OK,
                WpfMessageBoxImage.Error);
            return 1;
        }
    }

#endif

    private static bool TryAcquireGuiInstance(bool waitForElevationHandoff)
    {
        // The elevated child waits 10 seconds because its parent may still hold the mutex; 0 means
        // a single attempt.
        var timeout = waitForElevationHandoff ? 10_000 : 0;
        try
        {
            // initiallyOwned is false, so ownership comes only from WaitOne.
            var mutex = new Mutex(false, GuiMutexName, out _);
            try
            {
                if (!mutex.WaitOne(timeout))
                {
                    // On timeout the handle is disposed, so this process keeps no reference to the
                    // mutex and reports that another instance is running.
                    mutex.Dispose();
                    return false;
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous process exited without releasing the mutex. The
                // abandoned mutex is transferred to this process, so proceed.
            }

            // This is also reached after an AbandonedMutexException, where the wait still grants
            // ownership.
            _guiMutex = mutex;
            _guiMutexOwned = true;
            StartupTrace.Write("GUI single-instance mutex acquired: Local\\GitManager.Gui.SingleInstance");
            return true;
        }
        catch (Exception exception)
        {
            // Any other failure to create or wait counts as not acquired, so Main treats it like
            // an instance that is already running.
            StartupTrace.Write("Unable to create or acquire GUI single-instance mutex; refusing to start.", exception);
            return false;
        }
    }

    private static void ReleaseGuiInstance()
    {
        if (!_guiMutexOwned || _guiMutex is null) return;
        try
        {
            // ReleaseMutex must run on the thread that acquired the mutex; Main's thread does
            // both.
            _guiMutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Another thread cannot normally own this mutex, but this cleanup
            // must never mask the original application result.
        }
        finally
        {
            // Disposing the mutex and clearing the fields in finally makes any later call return
            // early.
            _guiMutex.Dispose();
            _guiMutex = null;
            _guiMutexOwned = false;
            StartupTrace.Write("GUI single-instance mutex released.");
        }
    }

    private static void ActivateExistingGuiWindow()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var currentId = Environment.ProcessId;
            // This looks for other processes named GitManager that have a main window, choosing
            // the lowest id for a stable result. A process without a window yet, such as one still
            // starting, is skipped, and then nothing is activated.
            var existing = Process.GetProcessesByName("GitManager")
                .Where(process => process.Id != currentId && process.MainWindowHandle != IntPtr.Zero)
                .OrderBy(process => process.Id)
                .FirstOrDefault();
            if (existing is null) return;
            // The window is restored before it is focused, so a minimized window comes to the
            // front at its normal size.
            ShowWindow(existing.MainWindowHandle, ShowWindowNormal);
            SetForegroundWindow(existing.MainWindowHandle);
            StartupTrace.Write($"Activated existing GitManager window. pid={existing.Id}");
        }
        catch (Exception exception)
        {
            // Activation is best effort: failures are only logged, and Main still returns 0.
            StartupTrace.Write("Unable to activate the existing GitManager window.", exception);
        }
    }
}
