/*
 * Loads and saves acl.json and decides whether a user may read or write a repository. Only enabled
 * users pass; administrators pass everywhere; anyone else gets the highest level among the
 * repository's entries for the user and for the groups the user belongs to.
 */
namespace GitManager.Core;

public sealed class PermissionService
{
    private readonly AtomicJsonStore _store;
    public PermissionService(AtomicJsonStore store) { _store = store; }

    public AclDocument LoadAcl() => _store.Load<AclDocument>("acl.json");

    public void SaveAcl(AclDocument acl) => _store.Save("acl.json", acl);

    public bool HasPermission(string repo, string userId, GitOperation operation, UsersDocument users, GroupsDocument groups)
    {
        var user = users.Users.FirstOrDefault(x => x.Id == userId && x.Enabled);
        if (user is null) return false;
        if (user.IsAdmin) return true;
        var groupIds = groups.Groups.Where(x => x.UserIds.Contains(userId)).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        var level = LoadAcl().Repositories
            .Where(x => x.Repo.Equals(repo, StringComparison.OrdinalIgnoreCase))
            .SelectMany(x => x.Entries)
            .Where(x => x.SubjectType == "user" ? x.SubjectId == userId : x.SubjectType == "group" && groupIds.Contains(x.SubjectId))
            .Select(x => x.Permission)
            .DefaultIfEmpty(PermissionLevel.none)
            .Max();
        return level >= (operation == GitOperation.write ? PermissionLevel.write : PermissionLevel.read);
    }
}
