namespace Cyrifen.Core.Security;

/// <summary>A host key trusted for one host and port, as kept in host_keys.</summary>
public sealed class HostKeyRecord
{
    public required string Host { get; init; }
    public int Port { get; init; }
    public required string KeyType { get; init; }
    public required string Sha256Fingerprint { get; init; }
    public string? KeyBase64 { get; init; }
    public long TrustedAtUnix { get; init; }
}

/// <summary>The host key a server presented while connecting.</summary>
public sealed class PresentedHostKey
{
    public required string Host { get; init; }
    public int Port { get; init; }
    public required string KeyType { get; init; }
    public required string Sha256Fingerprint { get; init; }
    public byte[]? HostKey { get; init; }
}

/// <summary>Outcome of checking a presented key against the trusted one.</summary>
public enum HostKeyDecision
{
    Trusted,
    Unknown,
    Changed,
}

/// <summary>Compares host keys by their SHA256 fingerprints in one normal form.</summary>
public static class HostKeyPolicy
{
    /// <summary>
    /// SSH.NET's FingerPrintSHA256 and a pasted "SHA256:…" value both become unpadded base64
    /// without the prefix.
    /// </summary>
    public static string NormalizeFingerprint(string fingerprint)
    {
        var s = fingerprint.Trim();
        if (s.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) s = s[7..];
        return s.TrimEnd('=');
    }

    /// <summary>No record gives Unknown, an equal fingerprint Trusted, any other Changed.</summary>
    public static HostKeyDecision Decide(HostKeyRecord? recorded, PresentedHostKey presented)
    {
        if (recorded is null) return HostKeyDecision.Unknown;
        return NormalizeFingerprint(recorded.Sha256Fingerprint) == NormalizeFingerprint(presented.Sha256Fingerprint)
            ? HostKeyDecision.Trusted
            : HostKeyDecision.Changed;
    }
}
