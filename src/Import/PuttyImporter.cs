/*
 * Lists saved PuTTY sessions from the current user's registry as import preview items. On other
 * operating systems, or when the Sessions key is missing, the list is empty. Sessions without a
 * HostName are skipped. Any registry error ends the scan and returns whatever was gathered so far.
 */
using Microsoft.Win32;

namespace Cyrifen.Core.Import;

/// <summary>Read PuTTY sessions from HKCU on Windows (no-op elsewhere).</summary>
public static class PuttyImporter
{
    public static IReadOnlyList<ImportPreviewItem> ReadSessions()
    {
        var items = new List<ImportPreviewItem>();
        if (!OperatingSystem.IsWindows()) return items;
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(@"Software\SimonTatham\PuTTY\Sessions");
            if (root is null) return items;
            foreach (var name in root.GetSubKeyNames())
            {
                using var sub = root.OpenSubKey(name);
                if (sub is null) continue;
                var host = sub.GetValue("HostName") as string ?? "";
                if (string.IsNullOrWhiteSpace(host)) continue;
                // PortNumber is usually a DWORD read as int. Otherwise its text is parsed, and if
                // that fails the port is 22.
                var port = sub.GetValue("PortNumber") is int p ? p : int.TryParse(sub.GetValue("PortNumber")?.ToString(), out var n) ? n : 22;
                var user = sub.GetValue("UserName") as string ?? "";
                items.Add(new ImportPreviewItem
                {
                    Name = Uri.UnescapeDataString(name.Replace("%20", " ")),
                    Hostname = host, Port = port, Username = user, Source = "putty",
                });
            }
        }
        catch { }
        return items;
    }
}
