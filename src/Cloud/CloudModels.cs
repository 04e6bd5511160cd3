/*
 * Plain data shapes for the cloud sync payload and the signed-in account: a SyncDocument bundles
 * host profiles, snippets and workspaces with a version number, the sending device's id and a
 * timestamp. The records hold only strings, flags and JSON text with non-null defaults, so a
 * freshly created instance is usable as is.
 */
using Cyrifen.Core.Profiles;

namespace Cyrifen.Core.Cloud;

/// <summary>Sync document holding profiles, snippets and workspaces.</summary>
public sealed class SyncDocument
{
    public int Version { get; set; } = 1;
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Defaults to the moment the instance is created, in UTC.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<HostProfile> Profiles { get; set; } = new();
    public List<SnippetRecord> Snippets { get; set; } = new();
    public List<WorkspaceRecord> Workspaces { get; set; } = new();
}

public sealed class SnippetRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string? Description { get; set; }
    public string? Shell { get; set; }
    /// <summary>
    /// Tags are kept as one string rather than a list.
    /// </summary>
    public string Tags { get; set; } = "";
}

public sealed class WorkspaceRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to "{}", an empty JSON object, so a new workspace has parseable layout text.
    /// </summary>
    public string LayoutJson { get; set; } = "{}";
    public bool AutoConnect { get; set; }
}

public sealed class CloudAccount
{
    public string? Email { get; set; }
    public string? DeviceId { get; set; }
    public string? AccessTokenSecretId { get; set; }
    public DateTimeOffset? LastSync { get; set; }
}
