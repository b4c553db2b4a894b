namespace ZenriRio.Core.Updates.Apply;

using System;
using System.Collections.Generic;

/// <summary>
/// A path inside the installation, its segments joined by '/'. Names compare ordinally ignoring
/// case, as on the Windows file system the updater is written for.
/// </summary>
public static class RelativePath
{
    public static readonly IEqualityComparer<string> Comparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Whether the path stays inside the installation or the pack: not empty, not rooted, free of
    /// '\' and ':', and with no empty, "." or ".." segment.
    /// </summary>
    public static bool IsValid(string path)
    {
        if (string.IsNullOrEmpty(path) || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0)
        {
            return false;
        }
        // A leading '/' gives an empty first segment, so a rooted path fails here too.
        foreach (var segment in path.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                return false;
            }
        }
        return true;
    }
}
