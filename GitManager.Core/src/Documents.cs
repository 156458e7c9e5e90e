/*
 * Defines the JSON documents AtomicJsonStore keeps in the config folder: users, groups, the
 * repository ACL with its tag rules and branch protections, access tokens and backup records, and
 * the salted hash stored for every password and token secret. Each document carries SchemaVersion
 * 1, which SchemaValidator checks on every load and save.
 */
namespace GitManager.Core;

public sealed class PasswordHash
{
    public string Hash { get; set; } = "";
    public string Salt { get; set; } = "";
    public int Iterations { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// PasswordHasher.Verify refuses a hash that is disabled or made by another algorithm.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string HashAlgorithm { get; set; } = "PBKDF2-SHA256";
}

public sealed class UsersDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<GitUser> Users { get; set; } = new();
}

public sealed class GitUser
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>
    /// NameNormalizer's form of Username; every lookup by name compares this value.
    /// </summary>
    public string NormalizedUsername { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsAdmin { get; set; }
    public bool Enabled { get; set; } = true;
    public PasswordHash Password { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class GroupsDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<GitGroup> Groups { get; set; } = new();
}

public sealed class GitGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> UserIds { get; set; } = new();
}

public sealed class AclDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<RepositoryAcl> Repositories { get; set; } = new();
}

public sealed class RepositoryAcl
{
    public string Repo { get; set; } = "";
    public List<AclEntry> Entries { get; set; } = new();
    public TagRules TagRules { get; set; } = new();
    public List<BranchProtection> BranchProtections { get; set; } = new();
}

public sealed class AclEntry
{
    /// <summary>
    /// "user" or "group"; SubjectId is then a user id or a group id.
    /// </summary>
    public string SubjectType { get; set; } = "user";
    public string SubjectId { get; set; } = "";
    public PermissionLevel Permission { get; set; }
}

public sealed class TagRules
{
    public bool DenyDelete { get; set; }
    public bool DenyUpdateExisting { get; set; }
}

public sealed class BranchProtection
{
    /// <summary>
    /// A full ref name, or a prefix ending in *, such as refs/heads/release/*.
    /// </summary>
    public string Pattern { get; set; } = "";
    public bool DenyDelete { get; set; }
    public bool DenyDirectPush { get; set; }
    public bool DenyNonFastForward { get; set; }
    public List<string> AllowedPushUserIds { get; set; } = new();
    public List<string> AllowedPushGroupIds { get; set; } = new();
}

public sealed class TokensDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<GitToken> Tokens { get; set; } = new();
}

public sealed class GitToken
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Scopes { get; set; } = new();
    /// <summary>
    /// Only the hash of the secret part of the token text is kept.
    /// </summary>
    public PasswordHash Secret { get; set; } = new();
    public bool Enabled { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? RevokedAt { get; set; }
}

public sealed class BackupsDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<BackupRecord> Backups { get; set; } = new();
}

public sealed class BackupRecord
{
    public string Repo { get; set; } = "";
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Type { get; set; } = "manual";
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? RestoredAt { get; set; }
}
