/*
 * Plain data holders for an AI feature: settings naming a provider, endpoint, model and a secret
 * id, a request carrying an action and prompt with optional context, and one chunk of response
 * text.
 */
namespace Cyrifen.Core.Ai;

public sealed class AiSettings
{
    public AiProviderKind Provider { get; set; }
    /// <summary>
    /// Endpoint and Model default to empty strings, so reading them never yields null.
    /// </summary>
    public string Endpoint { get; set; } = "";
    public string? ApiKeySecretId { get; set; }
    public string Model { get; set; } = "";
}

public sealed class AiRequest
{
    public required string Action { get; init; }
    public required string UserPrompt { get; init; }
    public string? Selection { get; init; }
    public string? Host { get; init; }
    public string? OsHint { get; init; }
    public string? ShellHint { get; init; }
    public int? ExitCode { get; init; }
}

public sealed class AiChunk
{
    public string Text { get; init; } = "";
    public bool Done { get; init; }
    public bool Redacted { get; init; }
    public string? Model { get; init; }
}
