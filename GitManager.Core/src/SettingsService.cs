/*
 * Loads appsettings.json through the store and overwrites the data, repository, backup and log
 * root fields with the resolved paths, so callers never see stored values for them; Save writes
 * the object as given.
 */
namespace GitManager.Core;

public sealed class SettingsService
{
    private readonly GitManagerPaths _paths;
    private readonly AtomicJsonStore _store;
    public SettingsService(GitManagerPaths paths, AtomicJsonStore store) { _paths = paths; _store = store; }
    public AppSettings Load()
    {
        var settings = _store.Load<AppSettings>("appsettings.json");
        settings.DataRoot = _paths.DataRoot;
        settings.RepositoryRoot = _paths.RepositoryRoot;
        settings.BackupRoot = _paths.BackupRoot;
        settings.LogRoot = _paths.LogRoot;
        return settings;
    }
    public void Save(AppSettings settings) => _store.Save("appsettings.json", settings);
}
