/*
 * Defines permission levels, the two Git operation kinds, and the record used for audit events.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GitManager.Core;

public enum PermissionLevel
{
    /// <summary>
    /// The explicit values 0 to 3 rank the levels, so none is lowest and admin highest when
    /// compared numerically.
    /// </summary>
    none = 0,
    read = 1,
    write = 2,
    admin = 3
}

public enum GitOperation
{
    read,
    write
}

public sealed record AuditEvent(
    DateTimeOffset Ts,
    string Level,
    string Source,
    string Event,
    string Result,
    string? RequestId = null,
    string? User = null,
    string? Repo = null,
    string? Operation = null,
    string? Message = null,
    string? Exception = null,
    double? DurationMs = null,
    string? RemoteAddress = null);
