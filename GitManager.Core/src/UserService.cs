/*
 * Keeps users, groups and access tokens in users.json, groups.json and tokens.json, and checks
 * Basic credentials for the Git server. Usernames are matched through NameNormalizer. Passwords
 * and token secrets are stored only as PBKDF2 hashes from PasswordHasher. A token's text is its
 * id, a dot and its secret, so authentication finds the one record by id instead of hashing
 * against every token.
 */
using System.Security.Cryptography;
using System.Text;

namespace GitManager.Core;

public sealed record AuthenticatedUser(string UserId, string Username);

public sealed class UserService
{
    private readonly AtomicJsonStore _store;
    public UserService(AtomicJsonStore store) { _store = store; }

    public UsersDocument LoadUsers() => _store.Load<UsersDocument>("users.json");
    public GroupsDocument LoadGroups() => _store.Load<GroupsDocument>("groups.json");
    public void SaveGroups(GroupsDocument groups) => _store.Save("groups.json", groups);

    /// <summary>
    /// Creates the user, or updates the display name, admin flag and, when one is given, the
    /// password of an existing user. A null password keeps the stored one; a new user needs one.
    /// </summary>
    public GitUser AddOrUpdateUser(string username, string displayName, string? password, bool administrator)
    {
        var name = (username ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("Username may not be empty.");
        GitUser? result = null;
        _store.Update<UsersDocument>("users.json", users =>
        {
            result = users.Users.FirstOrDefault(x => x.NormalizedUsername == NameNormalizer.Normalize(name));
            if (result is null)
            {
                if (password is null) throw new InvalidOperationException("A password is required for a new user.");
                result = new GitUser { Id = IdGenerator.New("user"), Username = name, NormalizedUsername = NameNormalizer.Normalize(name) };
                users.Users.Add(result);
            }
            result.DisplayName = string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();
            result.IsAdmin = administrator;
            if (password is not null) result.Password = PasswordHasher.HashSecret(password);
            return users;
        });
        return result!;
    }

    public void SetUserEnabled(string username, bool enabled)
        => _store.Update<UsersDocument>("users.json", users => { FindUser(users, username).Enabled = enabled; return users; });

    public void DeleteUser(string username)
        => _store.Update<UsersDocument>("users.json", users => { users.Users.Remove(FindUser(users, username)); return users; });

    /// <summary>
    /// Returns the stored token and its text, which is shown once and cannot be read back later.
    /// </summary>
    public (GitToken Token, string Text) CreateToken(string username, string name, IEnumerable<string> scopes)
    {
        var user = FindUser(LoadUsers(), username);
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var token = new GitToken { Id = IdGenerator.New("tok"), UserId = user.Id, Name = string.IsNullOrWhiteSpace(name) ? "token" : name.Trim(), Scopes = scopes.ToList(), Secret = PasswordHasher.HashSecret(secret) };
        _store.Update<TokensDocument>("tokens.json", tokens => { tokens.Tokens.Add(token); return tokens; });
        return (token, token.Id + "." + secret);
    }

    public void RevokeToken(string tokenId)
        => _store.Update<TokensDocument>("tokens.json", tokens =>
        {
            var token = tokens.Tokens.FirstOrDefault(x => x.Id == tokenId) ?? throw new InvalidOperationException("Token not found.");
            token.Enabled = false;
            token.RevokedAt ??= DateTimeOffset.UtcNow;
            return tokens;
        });

    /// <summary>
    /// Accepts "Basic base64(username:secret)" where the secret is the user's password or a token
    /// of that user whose scopes cover the operation. Returns null for anything else, including a
    /// disabled user or a disabled or revoked token.
    /// </summary>
    public AuthenticatedUser? AuthenticateBasic(string? header, GitOperation operation, string? remoteAddress)
    {
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        string decoded;
        try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
        catch (FormatException) { return null; }
        var colon = decoded.IndexOf(':');
        if (colon <= 0) return null;
        var user = LoadUsers().Users.FirstOrDefault(x => x.NormalizedUsername == NameNormalizer.Normalize(decoded[..colon]) && x.Enabled);
        if (user is null) return null;
        var secret = decoded[(colon + 1)..];
        // A secret whose text before the dot names a stored token is judged as that token alone,
        // so each request costs one PBKDF2 derivation, not one for the password and one more.
        var dot = secret.IndexOf('.');
        var token = dot <= 0 ? null : _store.Load<TokensDocument>("tokens.json").Tokens.FirstOrDefault(x => x.Id == secret[..dot]);
        if (token is null) return PasswordHasher.Verify(secret, user.Password) ? new(user.Id, user.Username) : null;
        var scope = operation == GitOperation.write ? "git:write" : "git:read";
        if (!token.Enabled || token.RevokedAt is not null || token.UserId != user.Id || !token.Scopes.Contains(scope)) return null;
        return PasswordHasher.Verify(secret[(dot + 1)..], token.Secret) ? new(user.Id, user.Username) : null;
    }

    private static GitUser FindUser(UsersDocument users, string username)
        => users.Users.FirstOrDefault(x => x.NormalizedUsername == NameNormalizer.Normalize(username ?? "")) ?? throw new InvalidOperationException("User not found.");
}
