namespace ZenriRio.Core.Updates.Apply;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>Shared reading and writing of the files' key/value lines.</summary>
public static class LineText
{
    /// <summary>
    /// Writes without a byte-order mark. TryRead strips a leading one anyway.
    /// </summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// Reads the document into its header pairs, in order, skipping blank lines
    /// and # comments. The first line must be the magic and its format number.
    /// A value may contain spaces. The caller reads its own keys.
    /// </summary>
    public static bool TryRead(string text, string magic, out List<KeyValuePair<string, string>> lines, out string error)
    {
        lines = new List<KeyValuePair<string, string>>();
        error = string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            error = "empty";
            return false;
        }
        // Strips a leading U+FEFF so a file saved with a BOM still matches the magic.
        var body = text[0] == 0xFEFF ? text.Substring(1) : text;
        var sawHeader = false;
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // A line is a comment only when # is its first character. Lines before the header are
            // skipped by the same rule.
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            // Splits at the first space only, so "detail a b" gives key detail and value "a b".
            var space = line.IndexOf(' ');
            var key = space < 0 ? line : line.Substring(0, space);
            var value = space < 0 ? string.Empty : line.Substring(space + 1);
            if (!sawHeader)
            {
                if (!string.Equals(key, magic, StringComparison.Ordinal))
                {
                    error = "not a " + magic + " file";
                    return false;
                }
                // NumberStyles.None rejects signs and inner spaces. Any format of 1 or more is
                // accepted.
                if (!int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var format) || format < 1)
                {
                    error = "bad " + magic + " format number";
                    return false;
                }
                sawHeader = true;
                continue;
            }
            lines.Add(new KeyValuePair<string, string>(key, value));
        }
        if (!sawHeader)
        {
            error = "no header";
            return false;
        }
        return true;
    }

    /// <summary>Reads one `&lt;sha256&gt; &lt;size&gt; &lt;relative path&gt;` file line.</summary>
    public static bool TryReadFileLine(string sha, string rest, out ReleaseFile file)
    {
        file = null;
        if (!Sha256Hex.IsWellFormed(sha))
        {
            return false;
        }
        var space = rest.IndexOf(' ');
        // Space at index 0 means an empty size field, so it is rejected like a missing space.
        if (space <= 0)
        {
            return false;
        }
        if (!long.TryParse(rest.Substring(0, space), NumberStyles.None, CultureInfo.InvariantCulture, out var size) || size < 0)
        {
            return false;
        }
        var path = rest.Substring(space + 1);
        if (!RelativePath.IsValid(path))
        {
            return false;
        }
        file = new ReleaseFile(path, size, sha);
        return true;
    }

    public static string FileLine(ReleaseFile file)
    {
        return file.Sha256 + " " + file.Size.ToString(CultureInfo.InvariantCulture) + " " + file.Path;
    }

    /// <summary>Writes the text through a temp file, then replaces the target.</summary>
    public static void WriteAtomically(string path, string text)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        var temp = path + ".tmp";
        File.WriteAllText(temp, text, Utf8);
        // Overwriting in the move keeps the old file in place until the new one takes its name.
        File.Move(temp, path, true);
    }
}
