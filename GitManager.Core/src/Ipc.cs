/*
 * Defines the envelope the admin tool and the service exchange, and the argument and result shapes
 * carried inside it. A request names a command and a data root and carries its arguments as raw
 * JSON. A reply reports either success with a data payload or failure with an error text. Argument
 * properties have defaults, so fields missing from the JSON become empty strings, empty lists or
 * fixed limits.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace GitManager.Core;

public sealed class IpcRequest
{
    public string Command { get; set; } = "";
    public string DataRoot { get; set; } = "";
    /// <summary>
    /// Kept as an undeserialized JsonElement so one request type can carry any of the argument
    /// classes below; its expected shape depends on Command.
    /// </summary>
    public JsonElement Arguments { get; set; }
}

public sealed class IpcResponse
{
    public bool Success { get; set; }
    public object? Data { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Ok and Fail set Success to match whichever of Data or Error they fill, so replies built
    /// through them never carry a flag that contradicts the payload.
    /// </summary>
    public static IpcResponse Ok(object? data = null) => new() { Success = true, Data = data };
    public static IpcResponse Fail(string error) => new() { Success = false, Error = error };
}

public sealed class UpdateUserArguments
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Password and Enabled are nullable, so a request can leave them unset, whereas IsAdmin always
    /// has a value and is false when omitted.
    /// </summary>
    public string? Password { get; set; }
    public bool IsAdmin { get; set; }
    public bool? Enabled { get; set; }
}

public sealed class UpdateAclArguments
{
    public AclDocument Acl { get; set; } = new();
}

public sealed class UpdateGroupsArguments
{
    public GroupsDocument Groups { get; set; } = new();
}

public sealed class CreateTokenArguments
{
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Scopes { get; set; } = [];
}

public sealed class RevokeTokenArguments
{
    public string TokenId { get; set; } = "";
}

public sealed class CreateRepositoryArguments
{
    public string Repo { get; set; } = "";
}

public sealed class DeleteRepositoryArguments
{
    public string Repo { get; set; } = "";
    public string Confirmation { get; set; } = "";
}

public sealed class DeleteUserArguments
{
    public string Username { get; set; } = "";
}

public sealed class BackupArguments
{
    public string Repo { get; set; } = "";
    public string Type { get; set; } = "manual";
}

public sealed class CommitHistoryArguments
{
    public string Repo { get; set; } = "";
    /// <summary>
    /// Applies when the JSON omits a limit; for example, a request giving only a Repo asks for 50
    /// commits.
    /// </summary>
    public int Limit { get; set; } = 50;
}

public sealed record GitCommitRecord(string Hash, string AuthorName, string AuthorEmail, DateTimeOffset AuthorDate, string Subject);

public sealed class RestoreBackupArguments
{
    public string BackupPath { get; set; } = "";
    public string Repo { get; set; } = "";
    public bool Overwrite { get; set; }
}

public sealed record ServiceStatus(
    bool HttpEnabled,
    int HttpPort,
    bool HttpsEnabled,
    int HttpsPort,
    bool GitReady,
    string GitVersion,
    int RepositoryCount);

public sealed class QueryLogsArguments
{
    public DateTimeOffset? From { get; set; }
    public DateTimeOffset? To { get; set; }
    public string? User { get; set; }
    public string? Repo { get; set; }
    /// <summary>
    /// Defaults to 200 when omitted; From, To, User and Repo stay null unless given.
    /// </summary>
    public int Limit { get; set; } = 200;
}

public sealed class ServerExportManifest
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// These initializers run at construction, so a new manifest records the current UTC time and
    /// this machine's name; when a manifest is deserialized, values present in the JSON replace
    /// them.
    /// </summary>
    public DateTimeOffset ExportedAt { get; set; } = DateTimeOffset.UtcNow;
    public string GitManagerVersion { get; set; } = "1.0";
    public string MachineName { get; set; } = Environment.MachineName;
    public string Mode { get; set; } = "cross-machine";
    public List<ServerExportItem> Items { get; set; } = new();
}

public sealed class ServerExportItem
{
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class ServerExportArguments
{
    public string? ExportPath { get; set; }
    public bool IncludeLogs { get; set; }
}

public sealed class ServerImportArguments
{
    public string ImportPath { get; set; } = "";
    /// <summary>
    /// Defaults to true, so an import request that says nothing about tokens still has ResetTokens
    /// set.
    /// </summary>
    public bool ResetTokens { get; set; } = true;
    public bool Overwrite { get; set; }
}
