namespace Cyrifen.Core.Ftp;

/// <summary>Plain FTP, or FTPS with explicit (AUTH TLS) or implicit TLS.</summary>
public enum FtpSecurity
{
    None,
    ExplicitTls,
    ImplicitTls,
}
