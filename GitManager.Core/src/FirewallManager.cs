/*
 * Rebuilds the inbound Windows firewall rules for the web ports from saved settings by calling
 * netsh. Both named rules are deleted first, and then rules are added only for the enabled
 * endpoints. This way a disabled endpoint or a changed port never leaves a stale rule behind.
 */
namespace GitManager.Core;

public static class FirewallManager
{
    public static async Task ApplyRulesAsync(GitManagerPaths paths, CancellationToken cancellationToken = default)
    {
        var settings = new SettingsService(paths, new AtomicJsonStore(paths)).Load();
        await RemoveRulesAsync(cancellationToken);

        if (settings.Http.Enabled)
        {
            await ProcessUtil.RunCheckedAsync("netsh.exe", $"advfirewall firewall add rule name=\"GitManager HTTP\" dir=in action=allow protocol=TCP localport={settings.Http.Port}", cancellationToken: cancellationToken);
        }

        if (settings.Https.Enabled)
        {
            await ProcessUtil.RunCheckedAsync("netsh.exe", $"advfirewall firewall add rule name=\"GitManager HTTPS\" dir=in action=allow protocol=TCP localport={settings.Https.Port}", cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// The results are discarded, so deleting a rule that does not exist does not stop the caller.
    /// </summary>
    public static async Task RemoveRulesAsync(CancellationToken cancellationToken = default)
    {
        await ProcessUtil.RunAsync("netsh.exe", "advfirewall firewall delete rule name=\"GitManager HTTP\"", cancellationToken: cancellationToken);
        await ProcessUtil.RunAsync("netsh.exe", "advfirewall firewall delete rule name=\"GitManager HTTPS\"", cancellationToken: cancellationToken);
    }
}
