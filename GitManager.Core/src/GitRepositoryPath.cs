/*
 * Holds the naming rules for repositories and branches, maps a repository name to its folder
 * under the repository root, and recognizes the four Git smart-HTTP routes. A repository name is
 * one or more slash-separated segments of letters, digits, dot, dash and underscore, the last
 * ending in .git, the same form ListRepositories reports.
 */
using System.Text.RegularExpressions;

namespace GitManager.Core;

public sealed record GitRoute(string Repo, GitOperation Operation, string BackendPath);

public static class GitRepositoryPath
{
    private static readonly Regex Segment = new("^[A-Za-z0-9_][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant);

    public static void ValidateRepoName(string repo)
    {
        if (string.IsNullOrWhiteSpace(repo) || repo.Length > 260 || !repo.EndsWith(".git", StringComparison.Ordinal))
            throw new ArgumentException("Repository name must end in .git and be at most 260 characters.");
        // A segment may not be empty or start with a dot, which rules out "a//b.git", "../x.git"
        // and a bare ".git".
        if (repo.Split('/').Any(x => !Segment.IsMatch(x)))
            throw new ArgumentException("Repository name may only contain slash-separated segments of letters, digits, '.', '-' and '_'.");
    }

    /// <summary>
    /// Follows Git's own ref-name rules for a branch name.
    /// </summary>
    public static void ValidateBranchName(string branch)
    {
        if (string.IsNullOrWhiteSpace(branch) || branch.Length > 200 || branch == "@" || branch.StartsWith('-') || branch.StartsWith('/') || branch.EndsWith('/') || branch.EndsWith('.') || branch.EndsWith(".lock", StringComparison.Ordinal)
            || branch.Contains("..") || branch.Contains("//") || branch.Contains("@{") || branch.Contains("/.") || branch.StartsWith('.') || branch.Any(c => char.IsControl(c) || " ~^:?*[\\".Contains(c)))
            throw new ArgumentException("Branch name is invalid: " + branch);
    }

    /// <summary>
    /// Returns the full folder of the repository and throws when it would leave the root.
    /// </summary>
    public static string ResolveUnderRoot(string root, string repo)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, repo.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) || full.Length == fullRoot.Length)
            throw new ArgumentException("Repository path escapes the repository root.");
        return full;
    }

    /// <summary>
    /// Accepts GET {repo}/info/refs?service=git-upload-pack|git-receive-pack, POST
    /// {repo}/git-upload-pack and POST {repo}/git-receive-pack. Upload-pack reads, receive-pack
    /// writes; the backend path is what git http-backend gets as PATH_INFO.
    /// </summary>
    public static bool TryParseHttpRoute(string path, string? service, string method, out GitRoute? route, out string? error)
    {
        route = null;
        error = null;
        string repo, backendSuffix, gitService;
        if (path.EndsWith("/info/refs", StringComparison.Ordinal) && method == "GET")
        {
            (repo, backendSuffix, gitService) = (path[..^"/info/refs".Length], "/info/refs", service ?? "");
        }
        else if (method == "POST" && (path.EndsWith("/git-upload-pack", StringComparison.Ordinal) || path.EndsWith("/git-receive-pack", StringComparison.Ordinal)))
        {
            gitService = path[(path.LastIndexOf('/') + 1)..];
            (repo, backendSuffix) = (path[..path.LastIndexOf('/')], "/" + gitService);
        }
        else
        {
            error = "Unsupported Git HTTP route.";
            return false;
        }
        if (gitService is not ("git-upload-pack" or "git-receive-pack"))
        {
            error = "Unsupported Git service.";
            return false;
        }
        repo = repo.TrimStart('/');
        try { ValidateRepoName(repo); }
        catch (ArgumentException ex) { error = ex.Message; return false; }
        route = new GitRoute(repo, gitService == "git-receive-pack" ? GitOperation.write : GitOperation.read, "/" + repo + backendSuffix);
        return true;
    }
}
