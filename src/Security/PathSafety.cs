/*
 * Guards file transfers against hostile path names. IsHostileName screens a single name, rejecting
 * empty names, control characters and any "..". CombineSafe joins a relative path onto a root,
 * resolves it fully, and throws a CyrifenException if the path is absolute or its resolved result
 * falls outside the root.
 */
using Cyrifen.Core.Errors;

namespace Cyrifen.Core.Security;

public static class PathSafety
{
    public static bool IsHostileName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return true;
        }

        if (name.Contains('\0') || name.Contains('\n') || name.Contains('\r'))
        {
            return true;
        }

        if (name == "." || name == "..")
        {
            return true;
        }

        // This also rejects harmless names such as "a..b", since any double dot counts.
        return name.Contains("..");
    }

    public static string CombineSafe(string root, string relative)
    {
        if (Path.IsPathRooted(relative))
        {
            throw new CyrifenException(new ClientError(
                Code: "path.rooted",
                Title: "Invalid path",
                Message: "Remote or requested paths must be relative to the working directory.",
                Hints: new[] { "Pick the file from the listing instead of pasting an absolute path." }));
        }

        // Forward slashes are converted first so remote-style paths split correctly. GetFullPath
        // then collapses "..", so "sub/../../x" resolves to a path beside the root and is caught
        // below.
        var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(root);
        // The trailing separator stops a root "/data/a" from accepting "/data/ab/file". The
        // equality test lets "" or "." resolve to the root itself.
        var rootWithSeparator = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        // The comparison is case-sensitive, so on a case-sensitive file system a sibling folder
        // whose name differs from root only in letter case does not pass.
        if (!combined.StartsWith(rootWithSeparator, StringComparison.Ordinal)
            && !string.Equals(combined, rootFull, StringComparison.Ordinal))
        {
            throw new CyrifenException(new ClientError(
                Code: "path.escape",
                Title: "Path rejected",
                Message: "The path would leave the intended directory.",
                Hints: new[] { "This can happen with '..' in remote names. The transfer was blocked." }));
        }

        return combined;
    }
}
