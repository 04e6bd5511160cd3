namespace Cyrifen.Core.Ai;

/// <summary>Which chat provider the AI helper talks to; None keeps it switched off.</summary>
public enum AiProviderKind
{
    None,
    OpenAi,
    Anthropic,
    Google,
    Ollama,
}
