namespace Cyrifen.Core.Ai;

/// <summary>How dangerous a suggested command looks, from harmless to destructive.</summary>
public enum CommandRisk
{
    Low,
    Caution,
    High,
}
