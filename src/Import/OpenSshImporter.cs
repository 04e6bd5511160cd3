/*
 * Turns OpenSSH client config text into import preview items, one per concrete Host block. Lines
 * are read in order, and the settings seen are gathered into local variables. The local Flush
 * emits an item and resets those variables each time a new Host line or the end of input closes a
 * block. DefaultPath gives the usual config location in the user profile.
 */
namespace Cyrifen.Core.Import;

public sealed class ImportPreviewItem
{
    public required string Name { get; init; }
    public required string Hostname { get; init; }
    public int Port { get; init; } = 22;
    public string Username { get; init; } = "";
    public string? IdentityFile { get; init; }
    public string? Jump { get; init; }
    public string Source { get; init; } = "";
    public bool Selected { get; set; } = true;
}

/// <summary>Parse ~/.ssh/config Host blocks into preview entries.</summary>
public static class OpenSshImporter
{
    public static IReadOnlyList<ImportPreviewItem> Parse(string configText)
    {
        var items = new List<ImportPreviewItem>();
        string? host = null, hostname = null, user = null, identity = null, jump = null;
        var port = 22;

        // Host names holding '*' or '?' are patterns and produce no item. Hostname falls back to
        // the Host alias.
        void Flush()
        {
            if (host != null && !host.Contains('*') && !host.Contains('?'))
            {
                items.Add(new ImportPreviewItem
                {
                    Name = host, Hostname = hostname ?? host, Port = port,
                    Username = user ?? "", IdentityFile = identity, Jump = jump, Source = "openssh",
                });
            }
            host = hostname = user = identity = jump = null;
            port = 22;
        }

        // Splitting on '\n' and trimming also removes any '\r' from Windows line endings.
        foreach (var raw in configText.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // A null separator splits on whitespace, and the limit of 2 keeps the rest of the line
            // whole, e.g. "IdentityFile ~/a b" gives "~/a b".
            var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            var key = parts[0];
            var val = parts[1].Trim().Trim('"');
            switch (key.ToLowerInvariant())
            {
                case "host":
                    if (host != null) Flush();
                    // Only the first alias is kept, e.g. "Host web web.prod" gives "web".
                    host = val.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
                    break;
                case "hostname": hostname = val; break;
                case "user": user = val; break;
                // A non-numeric port keeps the current value, 22 unless set earlier in the block.
                case "port": if (int.TryParse(val, out var p)) port = p; break;
                case "identityfile": identity = val; break;
                case "proxyjump": jump = val; break;
            }
        }
        if (host != null) Flush();
        return items;
    }

    public static string DefaultPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "config");
}
