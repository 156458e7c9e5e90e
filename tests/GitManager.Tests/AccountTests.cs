/*
 * Users, tokens and grants through the console commands, then the rules the Git server relies on:
 * Basic authentication by password and by token, permissions through groups and for
 * administrators, the refusal of offline commands while the service lock is held, and of secrets
 * given on the command line.
 */
using System.Text;
using GitManager.Core;
using Xunit;

namespace GitManager.Tests;

/// <summary>
/// Each test calls TestSupport.NewDataRoot for its own data root, and reads results from the JSON
/// files the commands wrote.
/// </summary>
public class AccountTests
{
    /// <summary>
    /// Builds a Basic header from base64 of the UTF-8 text user:secret. For example, Basic("bob",
    /// "x") encodes "bob:x".
    /// </summary>
    private static string Basic(string user, string secret) => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + secret));

    [Fact]
    public void UserCommandsChangeUsersJson()
    {
        var root = TestSupport.NewDataRoot();
        // The password is given on standard input with a trailing newline, as --password-stdin
        // reads it.
        Assert.Equal(0, TestSupport.Run(root, "admin-pass\n", "--init-admin", "--username", "Admin", "--password-stdin").ExitCode);
        Assert.Equal(0, TestSupport.Run(root, "bob-pass\n", "--create-user", "--username", "bob", "--display-name", "Bob B", "--password-stdin").ExitCode);
        var users = new UserService(new AtomicJsonStore(new GitManagerPaths(root)));
        Assert.True(users.LoadUsers().Users.Single(x => x.Username == "Admin").IsAdmin);
        var bob = users.LoadUsers().Users.Single(x => x.Username == "bob");
        Assert.Equal("Bob B", bob.DisplayName);
        // users.json must not contain the plain password anywhere.
        Assert.DoesNotContain("bob-pass", File.ReadAllText(Path.Combine(root, "config", "users.json")));

        // Disabling "BOB" finds the user stored as "bob", so console username lookups ignore case.
        Assert.Equal(0, TestSupport.Run(root, null, "--disable-user", "--username", "BOB").ExitCode);
        Assert.False(users.LoadUsers().Users.Single(x => x.Id == bob.Id).Enabled);
        Assert.Equal(0, TestSupport.Run(root, null, "--enable-user", "--username", "bob").ExitCode);
        Assert.True(users.LoadUsers().Users.Single(x => x.Id == bob.Id).Enabled);
        Assert.Equal(0, TestSupport.Run(root, null, "--delete-user", "--username", "bob").ExitCode);
        Assert.DoesNotContain(users.LoadUsers().Users, x => x.Id == bob.Id);

        // After deletion, the same command fails with exit code 1 and exactly this message on
        // standard error.
        var unknown = TestSupport.Run(root, null, "--disable-user", "--username", "bob");
        Assert.Equal((1, "User not found."), (unknown.ExitCode, unknown.Stderr.Trim()));
    }

    [Fact]
    public void TokenAndGrantCommandsChangeTokensAndAcl()
    {
        var root = TestSupport.NewDataRoot();
        TestSupport.Run(root, "bob-pass\n", "--create-user", "--username", "bob", "--password-stdin");
        var created = TestSupport.Run(root, null, "--create-token", "--username", "bob", "--name", "ci", "--scopes", "git:read");
        Assert.Equal(0, created.ExitCode);
        // Standard output holds the full token text: the token ID, a dot, then the secret part.
        var text = created.Stdout.Trim();
        var store = new AtomicJsonStore(new GitManagerPaths(root));
        var token = Assert.Single(store.Load<TokensDocument>("tokens.json").Tokens);
        Assert.Equal("ci", token.Name);
        Assert.Equal(["git:read"], token.Scopes);
        Assert.StartsWith(token.Id + ".", text);
        // The secret part after the ID and dot must not appear in tokens.json.
        Assert.DoesNotContain(text[(token.Id.Length + 1)..], File.ReadAllText(Path.Combine(root, "config", "tokens.json")));

        // Revoking keeps the record but disables it and sets RevokedAt. An unknown ID gives a
        // message instead.
        Assert.Equal(0, TestSupport.Run(root, null, "--revoke-token", "--token-id", token.Id).ExitCode);
        token = store.Load<TokensDocument>("tokens.json").Tokens.Single();
        Assert.False(token.Enabled);
        Assert.NotNull(token.RevokedAt);
        Assert.Equal("Token not found.", TestSupport.Run(root, null, "--revoke-token", "--token-id", "tok_x").Stderr.Trim());

        // Permission text is accepted in any case: WRITE is stored as PermissionLevel.write, while
        // "owner" is refused.
        Assert.Equal(0, TestSupport.Run(root, null, "--grant", "--repo", "team/app.git", "--username", "bob", "--permission", "WRITE").ExitCode);
        var entry = Assert.Single(Assert.Single(new PermissionService(store).LoadAcl().Repositories).Entries);
        Assert.Equal(PermissionLevel.write, entry.Permission);
        var bad = TestSupport.Run(root, null, "--grant", "--repo", "team/app.git", "--username", "bob", "--permission", "owner");
        Assert.Equal((1, "Permission must be none, read, write, or admin."), (bad.ExitCode, bad.Stderr.Trim()));
    }

    [Fact]
    public void AuthenticateBasicChecksPasswordTokenScopeAndState()
    {
        var store = new AtomicJsonStore(new GitManagerPaths(TestSupport.NewDataRoot()));
        var users = new UserService(store);
        var bob = users.AddOrUpdateUser("bob", "Bob", "bob-pass", false);
        var (readToken, readText) = users.CreateToken("bob", "read", ["git:read"]);

        // Password login works with the username in another case and is allowed a write operation.
        Assert.Equal(bob.Id, users.AuthenticateBasic(Basic("BOB", "bob-pass"), GitOperation.write, null)?.UserId);
        Assert.Null(users.AuthenticateBasic(Basic("bob", "wrong"), GitOperation.read, null));
        Assert.Equal(bob.Id, users.AuthenticateBasic(Basic("bob", readText), GitOperation.read, null)?.UserId);
        // A token with only the git:read scope authenticates reads but not writes. The right ID
        // followed by a wrong secret fails as well.
        Assert.Null(users.AuthenticateBasic(Basic("bob", readText), GitOperation.write, null));
        Assert.Null(users.AuthenticateBasic(Basic("bob", readToken.Id + ".0000"), GitOperation.read, null));
        // Each malformed header returns null instead of throwing: an empty header, another scheme,
        // invalid base64, an empty username, and credentials with no colon.
        foreach (var header in new[] { "", "Bearer abc", "Basic !!!", Basic("", "bob-pass"), "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("bob")) })
            Assert.Null(users.AuthenticateBasic(header, GitOperation.read, null));

        users.RevokeToken(readToken.Id);
        Assert.Null(users.AuthenticateBasic(Basic("bob", readText), GitOperation.read, null));
        var (_, writeText) = users.CreateToken("bob", "write", ["git:write", "git:read"]);
        // Disabling the user blocks the password and also a token created earlier, even one that
        // has both scopes.
        users.SetUserEnabled("bob", false);
        Assert.Null(users.AuthenticateBasic(Basic("bob", "bob-pass"), GitOperation.read, null));
        Assert.Null(users.AuthenticateBasic(Basic("bob", writeText), GitOperation.read, null));
    }

    [Fact]
    public void HasPermissionTakesHighestLevelOfUserAndGroupsAndAdmins()
    {
        var store = new AtomicJsonStore(new GitManagerPaths(TestSupport.NewDataRoot()));
        var users = new UserService(store);
        var admin = users.AddOrUpdateUser("root", "Root", "root-pass", true);
        var dev = users.AddOrUpdateUser("dev", "Dev", "dev-pass", false);
        users.SaveGroups(new GroupsDocument { Groups = [new GitGroup { Id = "grp_devs", Name = "devs", UserIds = [dev.Id] }] });
        var permissions = new PermissionService(store);
        // dev has read directly and write through the devs group. The ACL names App.git, while the
        // checks below ask for app.git.
        permissions.SaveAcl(new AclDocument { Repositories = [new RepositoryAcl { Repo = "App.git", Entries = [
            new AclEntry { SubjectType = "user", SubjectId = dev.Id, Permission = PermissionLevel.read },
            new AclEntry { SubjectType = "group", SubjectId = "grp_devs", Permission = PermissionLevel.write }] }] });
        bool Can(GitUser user, string repo, GitOperation op) => permissions.HasPermission(repo, user.Id, op, users.LoadUsers(), users.LoadGroups());

        // The highest of the user and group levels applies, so dev can write even though the
        // direct grant is only read.
        Assert.True(Can(dev, "app.git", GitOperation.write));
        Assert.False(Can(dev, "other.git", GitOperation.read));
        // An enabled administrator can write to a repository that has no ACL entry at all.
        Assert.True(Can(admin, "other.git", GitOperation.write));
        // Once the groups are emptied, only dev's direct read grant remains.
        users.SaveGroups(new GroupsDocument());
        Assert.False(Can(dev, "app.git", GitOperation.write));
        Assert.True(Can(dev, "app.git", GitOperation.read));
        // A disabled administrator loses even read access.
        users.SetUserEnabled("root", false);
        Assert.False(Can(admin, "other.git", GitOperation.read));
    }

    [Fact]
    public void OfflineCommandsRefuseRunningServiceAndCommandLineSecrets()
    {
        var root = TestSupport.NewDataRoot();
        // Holding the service activity guard makes the command behave as if the service were
        // running. Disposal at the end of the block releases the guard.
        using (ServiceActivityGuard.Acquire(new GitManagerPaths(root)))
        {
            var refused = TestSupport.Run(root, "pass\n", "--create-user", "--username", "eve", "--password-stdin");
            Assert.Equal((1, "Stop the GitManager service before this destructive operation."), (refused.ExitCode, refused.Stderr.Trim()));
        }
        // A password given on the command line is refused before anything is written, so
        // users.json is never created.
        var secret = TestSupport.Run(root, null, "--init-admin", "--username", "eve", "--password", "visible");
        Assert.Equal(1, secret.ExitCode);
        Assert.StartsWith("--password is not accepted on the command line", secret.Stderr);
        Assert.False(File.Exists(Path.Combine(root, "config", "users.json")));
    }
}
