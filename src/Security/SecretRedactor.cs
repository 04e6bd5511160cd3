using System.Text.RegularExpressions;

namespace Cyrifen.Core.Security;

/// <summary>Text after redaction, and whether anything was replaced.</summary>
public sealed record RedactionResult(string Text, bool Changed);

/// <summary>
/// Replaces what looks like a secret in terminal output or a prompt with a fixed marker before it
/// leaves the machine: private key blocks, password / secret / token / API key assignments,
/// bearer values and common access-key shapes.
/// </summary>
public static class SecretRedactor
{
    public const string Marker = "[REDACTED]";

    private static readonly Regex KeyBlock = new(
        @"-----BEGIN [A-Z0-9 ]*PRIVATE KEY-----[\s\S]*?(-----END [A-Z0-9 ]*PRIVATE KEY-----|$)",
        RegexOptions.Compiled);

    /// <summary>The name and separator are kept; only the value is replaced.</summary>
    private static readonly Regex Assignment = new(
        @"(?i)([\w-]*(?:password|passwd|passphrase|secret|token|api[_-]?key)[\w-]*[""']?\s*[:=][ \t]*)(""[^""]*""|'[^']*'|\S+)",
        RegexOptions.Compiled);

    private static readonly Regex Bearer = new(@"(?i)(\bbearer\s+)[\w\-.~+/]+=*", RegexOptions.Compiled);

    private static readonly Regex AccessKey = new(
        @"\b(?:AKIA[0-9A-Z]{16}|gh[pousr]_[A-Za-z0-9]{30,}|sk-[A-Za-z0-9_-]{20,}|xox[abprs]-[A-Za-z0-9-]{10,}|AIza[0-9A-Za-z_-]{35})\b",
        RegexOptions.Compiled);

    /// <summary>Null gives an empty, unchanged result.</summary>
    public static RedactionResult Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return new RedactionResult("", false);
        var s = KeyBlock.Replace(text, Marker);
        s = Bearer.Replace(s, m => m.Groups[1].Value + Marker);
        s = Assignment.Replace(s, m => m.Groups[2].Value == Marker ? m.Value : m.Groups[1].Value + Marker);
        s = AccessKey.Replace(s, Marker);
        return new RedactionResult(s, s != text);
    }
}
