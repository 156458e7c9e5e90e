/*
 * The management window: on first start (no administrator in users.json) it opens the setup
 * wizard, then shows four tabs for the service, repositories, users and the audit log. Lists are
 * read from the data root's files; every change goes through SendAsync, which asks the running
 * service over IPC and, when no service answers, runs the same IpcServer.DispatchAsync in-process,
 * so both paths make the same core calls. The service buttons run sc.exe as the console commands
 * do. Every button runs inside Guard, which shows any failure in a message box.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using GitManager.Core;
using Microsoft.Win32;

namespace GitManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the data root that Paths, Store, Users and every SendAsync call use. Window_Loaded
    /// sets it before any list is filled, and the wizard may replace it with the root the user
    /// chose.
    /// </summary>
    private string _dataRoot = "";
    /// <summary>
    /// Whether the last SendAsync reached the service; the overview shows it.
    /// </summary>
    private bool _serviceAnswered;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The admin check first runs against the default root. The wizard's chosen root is adopted
    /// only after the wizard succeeds, so the lists and status below are read from the root that
    /// was set up. Running under Guard means a failure while reading users.json shows a message box
    /// instead of ending the app.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        _dataRoot = new GitManagerPaths().DataRoot;
        // Setup opens whenever no user has IsAdmin, which includes a users.json that has users but
        // no administrator.
        if (!Users().LoadUsers().Users.Any(x => x.IsAdmin))
        {
            var wizard = new SetupWizardWindow(_dataRoot) { Owner = this };
            // ShowDialog gives false or null on cancel. Either one closes the main window, and the
            // return skips the refresh calls below.
            if (wizard.ShowDialog() != true) { Close(); return; }
            _dataRoot = wizard.SelectedDataRoot;
        }
        DataRootText.Text = "数据根目录：" + _dataRoot;
        RefreshRepos();
        RefreshUsers();
        // Status comes last because it is the only step that can wait out the three-second IPC
        // timeout before falling back.
        await RefreshStatusAsync();
    });

    /// <summary>
    /// Each helper builds new objects from the current _dataRoot. Because nothing is cached, a root
    /// changed in Window_Loaded is picked up by every later call.
    /// </summary>
    private GitManagerPaths Paths() => new(_dataRoot);
    private AtomicJsonStore Store() => new(Paths());
    private UserService Users() => new(Store());

    /// <summary>
    /// Sends one IPC command and returns its reply data as T. When no service answers, the connect
    /// times out after three seconds and the request runs in-process instead, on a
    /// worker thread because some core calls wait synchronously and would block the UI thread.
    /// Data arrives as a JsonElement over IPC and as the object itself in-process, so it is passed
    /// through JSON either way.
    /// </summary>
    private async Task<T?> SendAsync<T>(string command, object? arguments)
    {
        IpcResponse response;
        try
        {
            // Sending _dataRoot with the request makes the service act on the same root the window
            // reads its lists from.
            response = await new IpcClient().SendAsync(command, arguments, _dataRoot);
            _serviceAnswered = true;
        }
        catch (TimeoutException)
        {
            // Only a service that never answered falls back; a reply lost after the request was
            // sent must not run the change a second time.
            _serviceAnswered = false;
            var request = new IpcRequest { Command = command, DataRoot = _dataRoot, Arguments = JsonSerializer.SerializeToElement(arguments, JsonDefaults.Options) };
            // The request is built in the same shape the service receives, with the arguments
            // already turned into a JsonElement. This way DispatchAsync parses them the same way
            // on both paths.
            response = await Task.Run(() => IpcServer.DispatchAsync(_dataRoot, request));
        }
        // A failed reply becomes an exception carrying the reply's error text, and Guard shows
        // that text to the user.
        if (!response.Success) throw new InvalidOperationException(response.Error);
        // For example, a List<GitCommitRecord> arrives in-process as the list object itself.
        // Serialising it and reading it back as T gives a fresh list, and an IPC JsonElement goes
        // through the same two steps. A null Data returns default, so callers supply empties with
        // ??.
        return response.Data is null ? default : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(response.Data, JsonDefaults.Options), JsonDefaults.Options);
    }

    /// <summary>
    /// Runs one button's work with the window disabled, so a second click cannot start it twice,
    /// and shows any failure like the wizard does.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        // Disabling the window disables all of its controls. The finally re-enables them after
        // success, after a failure, and after an early return inside the action.
        IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "GitManager", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Returns true only when the user picks Yes.
    /// </summary>
    private bool Confirm(string message)
        => MessageBox.Show(this, message, "GitManager", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void Info(string message) => MessageBox.Show(this, message, "GitManager", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// _serviceAnswered is read after SendAsync returns, so the wording and colour describe this
    /// very call. The success brush means the service replied; the danger brush means the figures
    /// came from the in-process fallback.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        // A null reply is turned into an error instead of being shown as empty figures.
        var status = await SendAsync<ServiceStatus>("GetServiceStatus", null)
            ?? throw new InvalidDataException("服务状态无效。");
        StatusText.Text = (_serviceAnswered ? "服务正在运行。" : "服务未响应，以下为本地读取的配置。") + Environment.NewLine + Environment.NewLine +
            $"HTTP：{(status.HttpEnabled ? "启用" : "停用")}，端口 {status.HttpPort}{Environment.NewLine}" +
            $"HTTPS：{(status.HttpsEnabled ? "启用" : "停用")}，端口 {status.HttpsPort}{Environment.NewLine}" +
            $"Git：{(status.GitReady ? status.GitVersion : "未就绪")}{Environment.NewLine}" +
            $"仓库数量：{status.RepositoryCount}";
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(_serviceAnswered ? "SuccessBrush" : "DangerBrush");
    }

    /// <summary>
    /// Passing the method itself lets Guard keep the window disabled for the whole round trip,
    /// including the fallback.
    /// </summary>
    private async void RefreshStatus_Click(object sender, RoutedEventArgs e) => await Guard(RefreshStatusAsync);

    private async void InstallService_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // When Environment.ProcessPath is null, the application's base directory is passed
        // instead.
        await WindowsServiceManager.InstallAsync(Environment.ProcessPath ?? AppContext.BaseDirectory, _dataRoot);
        Info("Windows 服务已安装。");
    });

    private async void StartService_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // The status is read again after sc.exe returns, so the tab shows whether IPC now answers.
        await ProcessUtil.RunCheckedAsync("sc.exe", "start GitManagerService");
        await RefreshStatusAsync();
    });

    private async void StopService_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        await ProcessUtil.RunCheckedAsync("sc.exe", "stop GitManagerService");
        await RefreshStatusAsync();
    });

    private async void UninstallService_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // Answering No returns from the action, and Guard's finally still re-enables the window.
        if (!Confirm("确定要卸载 Windows 服务吗？")) return;
        await WindowsServiceManager.UninstallAsync();
        await RefreshStatusAsync();
    });

    /// <summary>
    /// The repository list is read from the data root's files, not over IPC, so it shows what is on
    /// disk even while the service is stopped.
    /// </summary>
    private void RefreshRepos() => RepoList.ItemsSource = new RepositoryService(Paths(), new GitRuntimeManager(Paths())).ListRepositories();

    /// <summary>
    /// Throwing here lets Guard show the message as an error box and ends the handler before any
    /// dialog opens.
    /// </summary>
    private string SelectedRepo() => RepoList.SelectedItem as string ?? throw new InvalidOperationException("请先选择一个仓库。");

    /// <summary>
    /// The lambda contains no await; it is async only so it fits Guard's Func&lt;Task&gt;.
    /// </summary>
    private async void RefreshRepos_Click(object sender, RoutedEventArgs e) => await Guard(async () => RefreshRepos());

    private async void CreateRepo_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var repo = TextPromptDialog.Show(this, "新建仓库", "仓库名称（例如 team/app.git）：", "", "创建");
        // Both cancel (null) and an empty name stop here. The window does no other check on the
        // name.
        if (string.IsNullOrEmpty(repo)) return;
        await SendAsync<object>("CreateRepository", new CreateRepositoryArguments { Repo = repo });
        RefreshRepos();
    });

    private async void DeleteRepo_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var repo = SelectedRepo();
        // The core deletes only when the confirmation equals the name exactly.
        var confirmation = TextPromptDialog.Show(this, "删除仓库", $"删除后无法恢复。请输入仓库名称 {repo} 以确认：", "", "删除");
        // Only a cancel stops here; an empty or mistyped confirmation is still sent to the core.
        if (confirmation is null) return;
        await SendAsync<object>("DeleteRepository", new DeleteRepositoryArguments { Repo = repo, Confirmation = confirmation });
        RefreshRepos();
    });

    private async void History_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var repo = SelectedRepo();
        // A null reply becomes an empty list, so the "no commits" text is shown.
        var commits = await SendAsync<List<GitCommitRecord>>("GetCommitHistory", new CommitHistoryArguments { Repo = repo }) ?? [];
        // Each line shows at most ten hash characters. Math.Min keeps a shorter hash, for example
        // one of seven characters, from throwing on the range.
        TextInfoDialog.Show(this, "提交历史 - " + repo, commits.Count == 0 ? "暂无提交。"
            : string.Join(Environment.NewLine, commits.Select(x => $"{x.Hash[..Math.Min(10, x.Hash.Length)]}  {x.AuthorDate:yyyy-MM-dd HH:mm}  {x.AuthorName}  {x.Subject}")));
    });

    private async void Url_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var repo = SelectedRepo();
        // The URL is built from the locally loaded settings and the machine name rather than asked
        // of the service, so it shows the configured HTTPS port even while the service is down.
        var settings = new SettingsService(Paths(), Store()).Load();
        var url = $"https://{Environment.MachineName}:{settings.Https.Port}/{repo}";
        TextInfoDialog.Show(this, "访问地址 - " + repo, $"访问 URL：{Environment.NewLine}{url}{Environment.NewLine}{Environment.NewLine}克隆命令：{Environment.NewLine}git clone {url}", url);
    });

    private async void Backup_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // SelectedRepo runs before the request, so nothing is sent without a selection. The reply
        // data is the path of the new backup file.
        var path = await SendAsync<string>("CreateBackup", new BackupArguments { Repo = SelectedRepo() });
        Info("备份已创建：" + path);
    });

    private async void Restore_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var dialog = new OpenFileDialog { Title = "选择备份文件", Filter = "备份 (*.zip)|*.zip", InitialDirectory = Paths().BackupRoot };
        if (dialog.ShowDialog(this) != true) return;
        // The selected repository is offered as the default target, but any name can be typed,
        // including a new one.
        var repo = TextPromptDialog.Show(this, "从备份恢复", "恢复到仓库：", RepoList.SelectedItem as string ?? "", "恢复");
        if (string.IsNullOrEmpty(repo)) return;
        // Replacing an existing repository needs overwrite, which is asked for here.
        var overwrite = RepoList.Items.Cast<string>().Contains(repo, StringComparer.OrdinalIgnoreCase);
        if (overwrite && !Confirm($"仓库 {repo} 已存在，确定用备份覆盖吗？")) return;
        // Overwrite is true only when the name matched a listed repository and the user agreed; a
        // new name is sent with false.
        await SendAsync<object>("RestoreBackup", new RestoreBackupArguments { BackupPath = dialog.FileName, Repo = repo, Overwrite = overwrite });
        RefreshRepos();
        Info("备份已恢复。");
    });

    private async void Grant_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var repo = SelectedRepo();
        // The username and permission prompts each stop the handler on cancel or empty text,
        // before any file is loaded.
        var username = TextPromptDialog.Show(this, "用户授权", $"为仓库 {repo} 授权的用户名：");
        if (string.IsNullOrEmpty(username)) return;
        var level = TextPromptDialog.Show(this, "用户授权", "权限（none、read、write 或 admin）：", "read");
        if (string.IsNullOrEmpty(level)) return;
        // The typed name goes through NameNormalizer.Normalize and is compared with each user's
        // stored normalised name.
        var user = Users().LoadUsers().Users.FirstOrDefault(x => x.NormalizedUsername == NameNormalizer.Normalize(username))
            ?? throw new InvalidOperationException("用户不存在。");
        // Parsing ignores case, so "Write" or "WRITE" both give PermissionLevel.write.
        if (!Enum.TryParse<PermissionLevel>(level, true, out var permission))
            throw new InvalidOperationException("权限必须是 none、read、write 或 admin。");
        // The same edit as the --grant command: one user entry per user and repository.
        var acl = new PermissionService(Store()).LoadAcl();
        // The repository is matched ignoring case. A repository with no ACL yet gets a new, empty
        // entry list that is added to the document.
        var entries = acl.Repositories.FirstOrDefault(x => x.Repo.Equals(repo, StringComparison.OrdinalIgnoreCase));
        if (entries is null) acl.Repositories.Add(entries = new RepositoryAcl { Repo = repo });
        // Only this user's entry is replaced. Group entries and other users' entries on the same
        // repository stay as they are.
        entries.Entries.RemoveAll(x => x.SubjectType == "user" && x.SubjectId == user.Id);
        entries.Entries.Add(new AclEntry { SubjectType = "user", SubjectId = user.Id, Permission = permission });
        // The whole ACL document is sent: everything loaded from this window's data root plus this
        // one change.
        await SendAsync<object>("UpdateAcl", new UpdateAclArguments { Acl = acl });
        Info("权限已更新。");
    });

    /// <summary>
    /// Each refresh binds a newly loaded list rather than updating the old one.
    /// </summary>
    private void RefreshUsers() => UserGrid.ItemsSource = Users().LoadUsers().Users;

    private GitUser SelectedUser() => UserGrid.SelectedItem as GitUser ?? throw new InvalidOperationException("请先选择一个用户。");

    private void UserGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // When the selection becomes empty, for example after the list is rebound, the form keeps
        // its current text. Clearing the password box on each pick means that saving without
        // typing a password keeps the stored one.
        if (UserGrid.SelectedItem is not GitUser user) return;
        UsernameBox.Text = user.Username;
        DisplayNameBox.Text = user.DisplayName;
        AdminCheckBox.IsChecked = user.IsAdmin;
        UserPasswordBox.Clear();
    }

    private async void RefreshUsers_Click(object sender, RoutedEventArgs e) => await Guard(async () => RefreshUsers());

    private async void SaveUser_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // A blank password keeps the stored one; a new user needs one, which the core checks.
        await SendAsync<string>("UpdateUser", new UpdateUserArguments
        {
            Username = UsernameBox.Text.Trim(),
            DisplayName = DisplayNameBox.Text.Trim(),
            Password = UserPasswordBox.Password.Length == 0 ? null : UserPasswordBox.Password,
            IsAdmin = AdminCheckBox.IsChecked == true,
        });
        // The password box is cleared only after a successful save. If the save fails, Guard shows
        // the error and the typed password stays in the box.
        UserPasswordBox.Clear();
        RefreshUsers();
    });

    private async void ToggleUser_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // UpdateUser always rewrites the display name and admin flag, so the stored ones are sent.
        var user = SelectedUser();
        // Enabled is sent as the inverse of the stored flag, so one button both disables and
        // enables. No password is set, so the stored one is kept.
        await SendAsync<string>("UpdateUser", new UpdateUserArguments { Username = user.Username, DisplayName = user.DisplayName, IsAdmin = user.IsAdmin, Enabled = !user.Enabled });
        RefreshUsers();
    });

    private async void DeleteUser_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var user = SelectedUser();
        if (!Confirm($"确定要删除用户 {user.Username} 吗？")) return;
        await SendAsync<object>("DeleteUser", new DeleteUserArguments { Username = user.Username });
        RefreshUsers();
    });

    /// <summary>
    /// Shape of the CreateToken reply data; SendAsync's JSON round trip fills it from the reply.
    /// </summary>
    private sealed record TokenReply(string TokenId, string Token);

    private async void CreateToken_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var user = SelectedUser();
        var name = TextPromptDialog.Show(this, "创建令牌", $"用户 {user.Username} 的令牌名称：", "token");
        // Only a cancel stops here; an empty name, like empty scope text, is still sent.
        if (name is null) return;
        var scopes = TextPromptDialog.Show(this, "创建令牌", "权限范围（逗号分隔）：", "git:read,git:write");
        if (scopes is null) return;
        // For example, "git:read, ,git:write" becomes git:read and git:write: the pieces are
        // trimmed and blank ones dropped.
        var reply = await SendAsync<TokenReply>("CreateToken", new CreateTokenArguments
        {
            Username = user.Username,
            Name = name,
            Scopes = scopes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        });
        // The token text cannot be read back later, so this dialog is the only time it appears.
        TextInfoDialog.Show(this, "新令牌（只显示一次，请立即保存）", reply?.Token ?? "");
    });

    private async void RevokeToken_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var user = SelectedUser();
        // Active tokens are read straight from tokens.json: those that belong to this user, are
        // still enabled, and were never revoked.
        var tokens = Store().Load<TokensDocument>("tokens.json").Tokens.Where(x => x.UserId == user.Id && x.Enabled && x.RevokedAt is null).ToList();
        if (tokens.Count == 0) { Info($"用户 {user.Username} 没有有效的令牌。"); return; }
        // The first active token's ID is prefilled. Whatever ID is typed is sent as it stands,
        // even one not in the list.
        var tokenId = TextPromptDialog.Show(this, "吊销令牌",
            "要吊销的令牌 ID：" + Environment.NewLine + string.Join(Environment.NewLine, tokens.Select(x => $"{x.Id}  {x.Name}")), tokens[0].Id, "吊销");
        if (string.IsNullOrEmpty(tokenId)) return;
        await SendAsync<object>("RevokeToken", new RevokeTokenArguments { TokenId = tokenId });
        Info("令牌已吊销。");
    });

    private async void Group_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var name = TextPromptDialog.Show(this, "设置组成员", "组名称：");
        if (string.IsNullOrEmpty(name)) return;
        var service = Users();
        var users = service.LoadUsers().Users;
        var groups = service.LoadGroups();
        // An existing group is found by name, ignoring case. Otherwise a group is created further
        // down, after every member name has been resolved.
        var group = groups.Groups.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Current members are shown by username. IDs with no matching user give null, and
        // OfType<string> drops them.
        var current = group?.UserIds.Select(id => users.FirstOrDefault(x => x.Id == id)?.Username).OfType<string>() ?? [];
        var members = TextPromptDialog.Show(this, "设置组成员", $"组 {name} 的成员用户名（逗号分隔）：", string.Join(",", current));
        if (members is null) return;
        // Every typed name must match a user, or the whole edit stops with an error before
        // anything is sent. Distinct turns a name typed twice into one ID, and an empty input
        // gives an empty member list.
        var ids = members.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => users.FirstOrDefault(x => x.NormalizedUsername == NameNormalizer.Normalize(m))?.Id ?? throw new InvalidOperationException("用户不存在：" + m))
            .Distinct().ToList();
        // The new group is added only after all names resolved, so a bad name leaves the loaded
        // document unchanged.
        if (group is null) groups.Groups.Add(group = new GitGroup { Id = IdGenerator.New("group"), Name = name });
        group.UserIds = ids;
        // The whole groups document is sent, including groups this edit did not touch.
        await SendAsync<object>("UpdateGroups", new UpdateGroupsArguments { Groups = groups });
        Info("组成员已更新。");
    });

    private async void QueryLogs_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // Blank filter boxes are sent as null rather than empty strings, and filled ones are
        // trimmed. Whatever list comes back, null included, becomes the grid's source.
        LogGrid.ItemsSource = await SendAsync<List<AuditEvent>>("QueryLogs", new QueryLogsArguments
        {
            User = string.IsNullOrWhiteSpace(LogUserBox.Text) ? null : LogUserBox.Text.Trim(),
            Repo = string.IsNullOrWhiteSpace(LogRepoBox.Text) ? null : LogRepoBox.Text.Trim(),
        });
    });

    private async void Export_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // The default file name carries the local date and time to the second, so repeated exports
        // do not share a name by default.
        var dialog = new SaveFileDialog { Title = "导出服务器", Filter = "导出文件 (*.zip)|*.zip", InitialDirectory = Paths().BackupRoot, FileName = $"gitmanager-export_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip" };
        if (dialog.ShowDialog(this) != true) return;
        var path = await SendAsync<string>("ExportServer", new ServerExportArguments { ExportPath = dialog.FileName, IncludeLogs = IncludeLogsCheckBox.IsChecked == true });
        Info("服务器已导出：" + path);
    });

    private async void Import_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var dialog = new OpenFileDialog { Title = "导入服务器", Filter = "导出文件 (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) != true) return;
        if (!Confirm("导入会替换当前的配置、仓库和备份，导入的令牌将被停用。确定继续吗？")) return;
        // Overwrite is always true here; the confirmation box above is the only check before a
        // full replacement.
        await SendAsync<object>("ImportServer", new ServerImportArguments { ImportPath = dialog.FileName, Overwrite = true });
        // Both lists are reloaded because an import can change repositories and users alike.
        RefreshRepos();
        RefreshUsers();
        Info("服务器已导入。");
    });
}
