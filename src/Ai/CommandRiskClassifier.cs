/*
 * Sorts a command into High, Caution or Low risk by substring matches against two fixed lists,
 * checking the High list first so that a command matching both lists is High.
 */
namespace Cyrifen.Core.Ai;

/// <summary>Very small deterministic safety classifier for AI-suggested commands.</summary>
public static class CommandRiskClassifier
{
    private static readonly string[] High = new[]
    {
        "rm -rf /", "rm -rf /*", "mkfs", "diskpart", "format ", "dd if=", "shutdown", "reboot",
        "drop table", "drop database", "userdel", "passwd ", "iptables -F", "ufw disable",
        "chmod -R 777 /", "chown -R ", ":(){:|:&};:"
    };

    /// <summary>
    /// Because matching is by substring, "rm -rf /tmp" contains the High entry "rm -rf /" and
    /// returns High before this list's "rm -rf" is tried.
    /// </summary>
    private static readonly string[] Caution = new[]
    {
        "rm -r", "rm -rf", "kill -9", "pkill", "chmod -R", "chown ", "mv /", "systemctl stop",
        "systemctl disable", "apt remove", "yum remove", "dnf remove"
    };

    public static CommandRisk Classify(string command)
    {
        var c = command.Trim().ToLowerInvariant();
        // Case is ignored here, so mixed-case entries such as "iptables -F" still match the
        // lowered command.
        if (High.Any(h => c.Contains(h, StringComparison.OrdinalIgnoreCase)))
            return CommandRisk.High;
        if (Caution.Any(h => c.Contains(h, StringComparison.OrdinalIgnoreCase)))
            return CommandRisk.Caution;
        return CommandRisk.Low;
    }
}
