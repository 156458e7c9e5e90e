/*
 * Runs a six-page modal setup wizard whose pages are the tabs of Steps; the tab headers are
 * hidden, so only Next and Back move between pages. Next checks the current page and advances.
 * Page 4 writes the settings, the administrator account, the optional firewall rules and service,
 * and then the Git runtime. Page 5 closes the window with a true dialog result. Git detection
 * fills _gitStatus, which page 0 requires to be ready and which the apply step reads for the Git
 * executable path, and SelectedDataRoot hands the chosen folder back to the caller.
 */
using System.Diagnostics;
using System.IO;
using GitManager.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace GitManager;

public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Null until the first detection finishes; page 0 treats null the same as not ready.
    /// </summary>
    private RuntimeStatus _gitStatus;
    /// <summary>
    /// Set while the apply step runs, so a second Next click during its awaits returns at once
    /// instead of applying twice.
    /// </summary>
    private bool _applying;

    public string SelectedDataRoot { get; private set; } = "";

    public SetupWizardWindow(string initialDataRoot)
    {
        InitializeComponent();
        DataRootBox.Text = initialDataRoot;
        UpdateStep();
        // Detection starts once the window has loaded; until it completes, page 0 cannot be
        // passed.
        Loaded += async (_, _) => await DetectGitAsync();
    }

    private async void DetectGitButton_Click(object sender, RoutedEventArgs e) => await DetectGitAsync();

    private async Task DetectGitAsync()
    {
        DetectGitButton.IsEnabled = false;
        GitStatusText.Text = "正在检测...";
        try
        {
            // A blank data folder falls back to C:\GitManager for detection only; the folder
            // actually used is fixed on page 1.
            var root = string.IsNullOrWhiteSpace(DataRootBox.Text) ? @"C:\GitManager" : DataRootBox.Text;
            var manager = new GitRuntimeManager(new GitManagerPaths(root));
            _gitStatus = await manager.DetectInstalledRuntimeAsync();
            GitStatusText.Text = _gitStatus.Ready
                ? $"已找到 {_gitStatus.Version}{Environment.NewLine}{_gitStatus.GitExecutable}"
                : _gitStatus.Message;
            GitStatusText.Foreground = (System.Windows.Media.Brush)FindResource(_gitStatus.Ready ? "SuccessBrush" : "DangerBrush");
        }
        finally
        {
            // Re-enabled in finally so the button comes back even when detection throws.
            DetectGitButton.IsEnabled = true;
        }
    }

    private async void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_applying) return;
        // Every check failure is raised as an exception and shown by the catch below, which leaves
        // the current page unchanged.
        try
        {
            if (Steps.SelectedIndex == 0)
            {
                if (_gitStatus?.Ready != true)
                    throw new InvalidOperationException("请先安装并检测到 Git for Windows 2.30 或更高版本。");
            }
            else if (Steps.SelectedIndex == 1)
            {
                if (string.IsNullOrWhiteSpace(DataRootBox.Text))
                    throw new InvalidOperationException("请选择数据根目录。");
                // Stored as an absolute path; anything GetFullPath throws ends up in the same
                // error dialog.
                SelectedDataRoot = Path.GetFullPath(DataRootBox.Text.Trim());
            }
            else if (Steps.SelectedIndex == 2)
            {
                ValidateHttps();
            }
            else if (Steps.SelectedIndex == 3)
            {
                ValidateAdministrator();
            }
            else if (Steps.SelectedIndex == 4)
            {
                // The wizard moves to page 5 only if every apply step succeeded; a failure keeps
                // the user on page 4 so they can retry.
                await ApplySetupAsync();
                Steps.SelectedIndex = 5;
                UpdateStep();
                return;
            }
            else if (Steps.SelectedIndex == 5)
            {
                // Setting DialogResult closes the modal window and reports success to the caller.
                DialogResult = true;
                return;
            }
            Steps.SelectedIndex++;
            UpdateStep();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "首次配置", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ValidateHttps()
    {
        // Example: "443" passes, while "0", "70000" or "abc" fail. The apply step parses the same
        // text again with int.Parse and relies on this check having passed.
        if (!int.TryParse(HttpsPortBox.Text, out var port) || port is < 1 or > 65535)
            throw new InvalidOperationException("HTTPS 端口必须是 1 到 65535 之间的数字。");
        if (GetCertificateMode() == "pfx")
        {
            // The path is trimmed here and in the apply step, so surrounding spaces do not defeat
            // the existence check.
            if (!File.Exists(PfxPathBox.Text.Trim()))
                throw new InvalidOperationException("请选择存在的 PFX 证书文件。");
            if (string.IsNullOrEmpty(PfxPasswordBox.Password))
                throw new InvalidOperationException("请输入 PFX 证书密码。");
        }
    }

    private void ValidateAdministrator()
    {
        if (string.IsNullOrWhiteSpace(AdminUsernameBox.Text))
            throw new InvalidOperationException("请输入管理员用户名。");
        // A seven-character password is rejected here, before the two entries are compared.
        if (AdminPasswordBox.Password.Length < 8)
            throw new InvalidOperationException("管理员密码至少需要 8 个字符。");
        if (AdminPasswordBox.Password != AdminConfirmPasswordBox.Password)
            throw new InvalidOperationException("两次输入的密码不一致。");
    }

    /// <summary>
    /// Applies the choices in a fixed order: settings file, administrator account, firewall,
    /// service, then Git runtime. Nothing is rolled back, so if a later step throws, the earlier
    /// results stay written and a retry runs every step again from the start.
    /// </summary>
    private async Task ApplySetupAsync()
    {
        _applying = true;
        NextButton.IsEnabled = false;
        BackButton.IsEnabled = false;
        ApplyStatusText.Text = "正在保存配置...";
        try
        {
            SelectedDataRoot = Path.GetFullPath(DataRootBox.Text.Trim());
            var paths = new GitManagerPaths(SelectedDataRoot);
            // The folder layout is created before the store is built and the settings are loaded
            // from it.
            paths.EnsureLayout();
            var store = new AtomicJsonStore(paths);
            var settingsService = new SettingsService(paths, store);
            var settings = settingsService.Load();
            settings.DataRoot = paths.DataRoot;
            settings.RepositoryRoot = paths.RepositoryRoot;
            settings.BackupRoot = paths.BackupRoot;
            settings.LogRoot = paths.LogRoot;
            // _gitStatus is not null here, because page 0 cannot be passed without a ready status.
            settings.GitExecutablePath = _gitStatus.GitExecutable;
            settings.Https.Enabled = true;
            settings.Https.Port = int.Parse(HttpsPortBox.Text);
            settings.Https.CertificateMode = GetCertificateMode();
            if (settings.Https.CertificateMode == "pfx")
            {
                settings.Https.PfxPath = Path.GetFullPath(PfxPathBox.Text.Trim());
                // The PFX password is saved only in the form returned by SecretProtector.Protect.
                // Self-signed mode blanks both PFX fields, so values from an earlier PFX setup do
                // not remain.
                settings.Https.EncryptedPfxPassword = SecretProtector.Protect(PfxPasswordBox.Password);
            }
            else
            {
                settings.Https.PfxPath = "";
                settings.Https.EncryptedPfxPassword = "";
            }
            settingsService.Save(settings);

            // The trimmed username is passed as both of the first two arguments, and the account
            // is created with administrator rights.
            new UserService(store).AddOrUpdateUser(
                AdminUsernameBox.Text.Trim(),
                AdminUsernameBox.Text.Trim(),
                AdminPasswordBox.Password,
                administrator: true);

            if (FirewallCheckBox.IsChecked == true)
            {
                ApplyStatusText.Text = "正在配置 Windows 防火墙...";
                await FirewallManager.ApplyRulesAsync(paths);
            }

            if (InstallServiceCheckBox.IsChecked == true)
            {
                ApplyStatusText.Text = "正在安装并启动 Windows 服务...";
                // The service is registered against this program's own executable, found through
                // ProcessPath, then the main module, or else an empty string.
                var executable = Environment.ProcessPath
                    ?? Process.GetCurrentProcess().MainModule?.FileName
                    ?? string.Empty;
                await WindowsServiceManager.InstallAsync(executable, paths.DataRoot);
                await ProcessUtil.RunCheckedAsync("sc.exe", "start GitManagerService");
            }

            var runtime = new GitRuntimeManager(paths);
            // The runtime check runs last, so a Git failure is reported after the settings,
            // account, firewall and service are already in place.
            var status = await runtime.EnsureRuntimeAsync();
            if (!status.Ready)
                throw new InvalidOperationException(status.Message);

            CompleteText.Text = InstallServiceCheckBox.IsChecked == true
                ? $"Git、管理员、HTTPS、防火墙和 Windows 服务已配置。服务地址端口：{settings.Https.Port}。"
                : "Git、管理员和 HTTPS 已配置。可以在主界面的“概览与服务”中安装服务。";
        }
        finally
        {
            // Runs on success and on failure, so the buttons and the re-entry guard are always
            // released.
            _applying = false;
            NextButton.IsEnabled = true;
            BackButton.IsEnabled = true;
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Back works only on pages 1 to 4: page 0 has nothing before it, and page 5 comes after an
        // apply that has already been written.
        if (Steps.SelectedIndex > 0 && Steps.SelectedIndex < 5) Steps.SelectedIndex--;
        UpdateStep();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void UpdateStep()
    {
        StepText.Text = $"第 {Steps.SelectedIndex + 1} 步，共 6 步";
        BackButton.IsEnabled = Steps.SelectedIndex > 0 && Steps.SelectedIndex < 5;
        // On page 4 this button starts the apply step, and on page 5 it closes the wizard.
        NextButton.Content = Steps.SelectedIndex == 4 ? "开始配置" : Steps.SelectedIndex == 5 ? "进入主界面" : "下一步";
    }

    private void BrowseDataRootButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择 GitManager 数据根目录" };
        if (dialog.ShowDialog(this) == true) DataRootBox.Text = dialog.FolderName;
    }

    private void BrowsePfxButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 PFX 证书",
            Filter = "PFX 证书 (*.pfx;*.p12)|*.pfx;*.p12",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) == true) PfxPathBox.Text = dialog.FileName;
    }

    private void CertificateModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before PfxPanel exists, which
        // is why the null check is here; the panel is enabled only in PFX mode.
        if (PfxPanel is not null)
            PfxPanel.IsEnabled = GetCertificateMode() == "pfx";
    }

    /// <summary>
    /// The Tag of the chosen item: "selfSigned" or "pfx", the values AppSettings expects.
    /// </summary>
    private string GetCertificateMode() => (string)((ComboBoxItem)CertificateModeBox.SelectedItem).Tag;
}
