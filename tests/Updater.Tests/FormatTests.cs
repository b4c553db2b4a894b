/*
 * Checks the line-based text formats used by updates: the release file list, relative paths, the
 * pack info, the update job and the update result. Each format is formatted, parsed back and
 * formatted again, and the two texts must be equal. Hand-written text that breaks one rule must
 * then fail with an exact error message. The parsers accept a byte order mark, CRLF endings and
 * comment lines, and compare paths without regard to case. They refuse duplicate paths, malformed
 * hashes, negative sizes and paths that leave their root.
 */
namespace ZenriRio.Tests;

using System.IO;
using Xunit;
using ZenriRio.Core.Updates.Apply;

public class FormatTests
{
    /// <summary>
    /// Two 64-character lowercase hex strings used as sha256 values; PlannerTests imports them with
    /// using static.
    /// </summary>
    internal const string A = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    internal const string B = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";

    [Fact]
    public void ReleaseFileListRoundTripsAndComparesEntries()
    {
        var list = new ReleaseFileList("1.2.0", new[] { new ReleaseFile("bin/a.dll", 10, A), new ReleaseFile("b c.txt", 0, B) });
        // The text gains a byte order mark, a comment line and CRLF endings; parsing must ignore
        // all three so the reformatted list equals the original.
        Assert.True(ReleaseFileList.TryParse("\uFEFF# comment\r\n" + list.Format().Replace("\n", "\r\n"), out var read, out var error), error);
        Assert.Equal(list.Format(), read.Format());
        // Lookups ignore case and return the path as it was stored, while a directory prefix such
        // as bin matches no entry.
        Assert.True(read.Contains("BIN/A.DLL"));
        Assert.Equal("b c.txt", read.Find("B C.TXT").Path);
        Assert.Null(read.Find("bin"));
        Assert.True(read.SameEntries(list.Files, out _));
        // A difference is described as a count, a changed entry or a missing path; here the list
        // holds 2 entries and the argument 1.
        Assert.False(read.SameEntries(new[] { list.Files[0] }, out var difference));
        Assert.Equal("2 files instead of 1", difference);
        Assert.False(read.SameEntries(new[] { list.Files[0], new ReleaseFile("b c.txt", 1, B) }, out difference));
        Assert.Equal("different b c.txt", difference);
        Assert.False(read.SameEntries(new[] { list.Files[0], new ReleaseFile("d.txt", 0, B) }, out difference));
        Assert.Equal("missing d.txt", difference);
    }

    [Fact]
    public void LoadReadsAFileAndReportsOneThatIsAbsentOrBad()
    {
        var dir = Directory.CreateTempSubdirectory("updater-").FullName;
        var path = Path.Combine(dir, "release-files.txt");
        // Load gives null plus an error both for an absent file and for one that does not parse,
        // and the parsed list otherwise.
        Assert.Null(ReleaseFileList.Load(path, out var error));
        Assert.Equal("no release-files.txt", error);
        // A file line is hash, size and path separated by single spaces.
        File.WriteAllText(path, "zenririo-release-files 1\nversion 3\n" + A + " 5 a.txt\n");
        Assert.Equal(5, ReleaseFileList.Load(path, out error).Find("a.txt").Size);
        File.WriteAllText(path, "zenririo-release-files 1\n");
        Assert.Null(ReleaseFileList.Load(path, out error));
        Assert.Equal("version missing", error);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Only the start of the error is asserted, since bad file line errors go on with the offending
    /// text. Uppercase hex, a 16-digit hash, a negative or missing size, and a path with .. are
    /// each refused. A.TXT is a duplicate of a.txt because paths compare without case.
    /// </summary>
    [Theory]
    [InlineData("", "empty")]
    [InlineData("# only a comment\n", "no header")]
    [InlineData("zenririo-update-job 1\nversion 1\n", "not a zenririo-release-files file")]
    [InlineData("zenririo-release-files -1\nversion 1\n", "bad zenririo-release-files format number")]
    [InlineData("zenririo-release-files 1\nversion 1\n" + B + " 1 a.txt\n" + A + " 2 A.TXT\n", "duplicate path A.TXT")]
    [InlineData("zenririo-release-files 1\nversion 1\n" + "ABCDEF6789abcdef0123456789abcdef0123456789abcdef0123456789abcdef 1 a.txt\n", "bad file line: ")]
    [InlineData("zenririo-release-files 1\nversion 1\n" + "0123456789abcdef 1 a.txt\n", "bad file line: ")]
    [InlineData("zenririo-release-files 1\nversion 1\n" + A + " -1 a.txt\n", "bad file line: ")]
    [InlineData("zenririo-release-files 1\nversion 1\n" + A + "  a.txt\n", "bad file line: ")]
    [InlineData("zenririo-release-files 1\nversion 1\n" + A + " 1 ../a.txt\n", "bad file line: ")]
    public void BadHeadersAndFileLinesAreRejected(string text, string expected)
    {
        Assert.False(ReleaseFileList.TryParse(text, out var list, out var error));
        Assert.Null(list);
        Assert.StartsWith(expected, error);
    }

    /// <summary>
    /// Valid paths use forward slashes and non-empty segments, and dots inside a name are fine. A
    /// leading slash, an empty, . or .. segment, a backslash and a drive colon are refused.
    /// </summary>
    [Theory]
    [InlineData("a.txt", true)]
    [InlineData("bin/sub/a b.dll", true)]
    [InlineData("..a/b..", true)]
    [InlineData("", false)]
    [InlineData("/a.txt", false)]
    [InlineData("a//b", false)]
    [InlineData("./a", false)]
    [InlineData("a/../../b", false)]
    [InlineData("bin\\a.dll", false)]
    [InlineData("c:a.dll", false)]
    public void RelativePathStaysInside(string path, bool valid)
    {
        Assert.Equal(valid, RelativePath.IsValid(path));
    }

    [Fact]
    public void PackInfoRoundTripsAndRejectsBadKeys()
    {
        var delta = new UpdatePackInfo(PackKind.Delta, "2", "1", new[] { "old.dll", "x/y.txt" });
        // An unknown key such as extra is ignored rather than rejected.
        Assert.True(UpdatePackInfo.TryParse(delta.Format() + "extra key\n", out var read, out var error), error);
        Assert.Equal(delta.Format(), read.Format());
        Assert.True(UpdatePackInfo.TryParse("zenririo-update-pack 1\nkind full\nversion 2\nfrom 1\n", out read, out _));
        // A full pack drops its from value, so it is missing when formatted again.
        Assert.Equal("zenririo-update-pack 1\nkind full\nversion 2\n", read.Format());
        // Kind is case-sensitive: Full with a capital F is refused.
        Assert.False(UpdatePackInfo.TryParse("zenririo-update-pack 1\nkind Full\nversion 2\n", out _, out error));
        Assert.Equal("unknown pack kind Full", error);
        Assert.False(UpdatePackInfo.TryParse("zenririo-update-pack 1\nkind delta\nversion 2\n", out _, out error));
        Assert.Equal("a delta without from", error);
        Assert.False(UpdatePackInfo.TryParse("zenririo-update-pack 1\nversion 2\n", out _, out error));
        Assert.Equal("kind or version missing", error);
        // Delete entries are path-checked, so ../x fails the whole parse.
        Assert.False(UpdatePackInfo.TryParse("zenririo-update-pack 1\nkind full\nversion 2\ndelete ../x\n", out _, out error));
        Assert.Equal("bad delete path ../x", error);
    }

    [Fact]
    public void JobRoundTripsAndNeedsItsKeys()
    {
        var job = new UpdateJob
        {
            Version = "2", From = "1", Kind = PackKind.Delta, PackPath = "/p a", InstallDirectory = "/i", Restart = "bin/app.exe",
            RestartArguments = "--a b", ProcessId = 42, ResultPath = "/r.txt", LogPath = "/l.txt"
        };
        job.Files.Add(new ReleaseFile("bin/app.exe", 3, A));
        Assert.True(UpdateJob.TryParse(job.Format(), out var read, out var error), error);
        Assert.Equal(job.Format(), read.Format());
        Assert.Equal(PackKind.Delta, read.Kind);
        Assert.Equal(42, read.ProcessId);
        // A job needs version, pack, install and result, and at least one file line; a file line
        // does not make up for a missing result.
        Assert.False(UpdateJob.TryParse("zenririo-update-job 1\nversion 2\npack p\ninstall i\nfile " + A + " 1 a.txt\n", out _, out error));
        Assert.Equal("version, pack, install or result missing", error);
        Assert.False(UpdateJob.TryParse("zenririo-update-job 1\nversion 2\npack p\ninstall i\nresult r\n", out _, out error));
        Assert.Equal("no files", error);
    }

    [Theory]
    [InlineData("pid -1\n", "bad pid")]
    [InlineData("restart ../app.exe\n", "bad restart path")]
    [InlineData("file " + A + " 1 A.txt\n", "duplicate path A.txt")]
    [InlineData("file " + A + "\n", "bad file line: " + A)]
    public void JobLinesAreChecked(string extra, string expected)
    {
        // Each case appends one bad line to an otherwise valid job whose only file is a.txt, so
        // A.txt counts as a duplicate.
        var text = "zenririo-update-job 1\nversion 2\npack p\ninstall i\nresult r\nfile " + A + " 1 a.txt\n" + extra;
        Assert.False(UpdateJob.TryParse(text, out _, out var error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void ResultRoundTripsAndFillsInItsCode()
    {
        var job = new UpdateJob { Version = "2", From = "1", Kind = PackKind.Delta };
        // The CRLF in the detail becomes two spaces, keeping the value on its single line.
        var failed = UpdateResult.Failed(job, "apply-failed", "line\r\nbreak", false);
        Assert.True(UpdateResult.TryParse(failed.Format(), out var read, out _));
        Assert.Equal(failed.Format(), read.Format());
        Assert.Equal("line  break", read.Detail);
        Assert.False(read.RolledBack);
        Assert.True(UpdateResult.TryParse(UpdateResult.Succeeded(job).Format(), out read, out _));
        Assert.True(read.Ok);
        Assert.Equal(PackKind.Delta, read.Kind);
        // A failed result without an error code reads back with the error other.
        Assert.True(UpdateResult.TryParse("zenririo-update-result 1\nok no\n", out read, out _));
        Assert.Equal("other", read.Error);
        Assert.False(UpdateResult.TryParse("zenririo-update-result 1\nversion 2\n", out _, out var error));
        Assert.Equal("ok missing", error);
    }
}
