using System.Text.RegularExpressions;

namespace Cyrifen.Core.Profiles;

/// <summary>Parse user@host / ssh URLs / host-with-port into a quick-connect target.</summary>
public static class QuickConnect
{
    /// <summary>
    /// The host may be a bracketed literal or a run without ':' or '/'. The user may not contain
    /// '@' or '/'.
    /// </summary>
    private static readonly Regex SshUrl = new(
        @"^ssh://(?:(?<user>[^@/]+)@)?(?<host>\[[^\]]+\]|[^:/]+)(?::(?<port>\d+))?/?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static QuickConnectTarget Parse(string input, string defaultUser = "")
    {
        var s = (input ?? "").Trim();
        if (s.Length == 0) throw new ArgumentException("Enter a host, user@host, or ssh:// URL.");

        // ssh:// URL
        var m = SshUrl.Match(s);
        if (m.Success)
            return new QuickConnectTarget(
                m.Groups["user"].Success ? m.Groups["user"].Value : defaultUser,
                Unwrap(m.Groups["host"].Value),
                m.Groups["port"].Success ? int.Parse(m.Groups["port"].Value) : 22,
                s);

        // user@host[:port] — user part kept verbatim (may contain @)
        var user = defaultUser;
        var rest = s;
        // Splitting at the last '@' keeps "a@b@host" as user "a@b". A leading '@' (at == 0) is not
        // treated as a separator.
        var at = s.LastIndexOf('@');
        if (at > 0) { user = s[..at]; rest = s[(at + 1)..]; }

        var port = 22;
        if (rest.StartsWith('['))  // bracketed IPv6: [::1]:2222
        {
            var close = rest.IndexOf(']');
            if (close < 0) throw new ArgumentException("Unclosed IPv6 bracket.");
            var host = rest[1..close];
            var after = rest[(close + 1)..];
            // A missing or non-numeric suffix after ']' leaves the port at 22.
            if (after.StartsWith(':') && int.TryParse(after[1..], out var p)) port = p;
            return new QuickConnectTarget(user, host, port, s);
        }
        var colon = rest.LastIndexOf(':');
        // "host:2200" gives port 2200. A non-numeric suffix stays part of the host.
        if (colon > 0 && int.TryParse(rest[(colon + 1)..], out var pn))
        {
            port = pn;
            rest = rest[..colon];
        }
        return new QuickConnectTarget(user, rest, port, s);
    }

    private static string Unwrap(string host)
        => host.StartsWith('[') && host.EndsWith(']') ? host[1..^1] : host;
}
