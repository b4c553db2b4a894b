/*
 * Runs Program.Apply end to end against a real temporary installation and pack. The constructor
 * writes release 1 into install, a full pack for release 2 into pack, and builds the job. Apply
 * serializes the job to disk, then checks the exit code and that the result file parses. A
 * successful run must land the new files, delete the dropped one and copy the pack's release list.
 * Each failing run must leave the installation as AssertUntouched describes: a mismatched pack, an
 * altered file, a signature downgrade, or a step that throws.
 */
namespace ZenriRio.Tests;

using System;
using System.IO;
using Xunit;
using ZenriRio.Core.Updates.Apply;
using ZenriRio.Updater;

/// <summary>
/// Installation 1 holds bin/a.dll, same.txt and old.txt. The full pack for 2 ships a new bin/a.dll
/// and new.txt, keeps same.txt and drops old.txt.
/// </summary>
public sealed class ApplyTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, so tests never share install or pack
    /// folders; Dispose removes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("updater-").FullName;
    private readonly UpdateJob _job;

    public ApplyTests()
    {
        _job = new UpdateJob
        {
            Version = "2", From = "1", PackPath = Path.Combine(_root, "pack"), InstallDirectory = Path.Combine(_root, "install"),
            ResultPath = Path.Combine(_root, "result.txt"), LogPath = Path.Combine(_root, "update.log")
        };
        // The installed list records the sizes and hashes of the files just written, so the
        // installation starts consistent with release 1.
        var before = new ReleaseFileList("1", new[] { Write(_job.InstallDirectory, "bin/a.dll", "a1"), Write(_job.InstallDirectory, "same.txt", "same"), Write(_job.InstallDirectory, "old.txt", "old") });
        File.WriteAllText(Install("release-files.txt"), before.Format());
        // The job's file list is release 2: two files shipped under the pack's files folder, plus
        // same.txt, which reuses the installed entry at index 1 so it must be found unchanged
        // rather than copied.
        _job.Files.Add(Write(Pack("files"), "new.txt", "new"));
        _job.Files.Add(Write(Pack("files"), "bin/a.dll", "a2"));
        _job.Files.Add(before.Files[1]);
        // The full pack has an empty from and no delete entries; old.txt is still expected to go
        // because release 2 does not list it.
        File.WriteAllText(Pack("update-info.txt"), new UpdatePackInfo(PackKind.Full, "2", string.Empty, new string[0]).Format());
        // The pack's list has to agree with the job's files; the mismatch tests overwrite either
        // this file or update-info.txt.
        File.WriteAllText(Pack("release-files.txt"), new ReleaseFileList("2", _job.Files).Format());
    }

    public void Dispose() => Directory.Delete(_root, true);

    private string Install(string path) => Path.Combine(_job.InstallDirectory, path);

    private string Pack(string path) => Path.Combine(_job.PackPath, path);

    /// <summary>
    /// Size is text.Length, which equals the byte count only because every test text is ASCII.
    /// </summary>
    private static ReleaseFile Write(string root, string path, string text)
    {
        var full = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
        return new ReleaseFile(path, text.Length, Sha256Hex.Of(full));
    }

    /// <summary>
    /// Exit code 0 is expected on success and 1 on a failure that still writes a result; the result
    /// file must parse either way.
    /// </summary>
    private UpdateResult Apply(Func<string, SignatureState> signatureOf, int exitCode)
    {
        var jobPath = Path.Combine(_root, "job.txt");
        File.WriteAllText(jobPath, _job.Format());
        // The signature check is passed in as a function, so each test decides per path what
        // signature state is reported.
        Assert.Equal(exitCode, Program.Apply(jobPath, signatureOf));
        Assert.True(UpdateResult.TryParse(File.ReadAllText(_job.ResultPath), out var result, out _));
        return result;
    }

    /// <summary>
    /// Release 1 must still be in place: the old bin/a.dll content, old.txt present, new.txt absent
    /// and the installed list still for version 1.
    /// </summary>
    private void AssertUntouched()
    {
        Assert.Equal("a1", File.ReadAllText(Install("bin/a.dll")));
        Assert.True(File.Exists(Install("old.txt")));
        Assert.False(File.Exists(Install("new.txt")));
        Assert.StartsWith("zenririo-release-files 1\nversion 1\n", File.ReadAllText(Install("release-files.txt")));
    }

    [Fact]
    public void BringsTheInstallationToTheNewRelease()
    {
        var result = Apply(_ => SignatureState.Valid, 0);
        Assert.True(result.Ok);
        Assert.Equal("2", result.Version);
        Assert.Equal("a2", File.ReadAllText(Install("bin/a.dll")));
        Assert.Equal("new", File.ReadAllText(Install("new.txt")));
        Assert.Equal("same", File.ReadAllText(Install("same.txt")));
        Assert.False(File.Exists(Install("old.txt")));
        // The installed list ends up a byte-for-byte copy of the pack's list.
        Assert.Equal(File.ReadAllText(Pack("release-files.txt")), File.ReadAllText(Install("release-files.txt")));
        var log = File.ReadAllText(_job.LogPath);
        Assert.Contains("replace bin/a.dll\n", log);
        Assert.Contains("delete old.txt\n", log);
        Assert.EndsWith("updated to 2\n", log);
    }

    /// <summary>
    /// The second case keeps version and from but declares a delta; the third names another
    /// version; the last lists no files against the job's three.
    /// </summary>
    [Theory]
    [InlineData("update-info.txt", "", "update-info.txt: empty")]
    [InlineData("update-info.txt", "zenririo-update-pack 1\nkind delta\nversion 2\nfrom 1\n", "update-info.txt is Delta 2 from '1', the job Full 2 from '1'")]
    [InlineData("release-files.txt", "zenririo-release-files 1\nversion 3\n", "release-files.txt is for version 3")]
    [InlineData("release-files.txt", "zenririo-release-files 1\nversion 2\n", "release-files.txt: 0 files instead of 3")]
    public void APackOfAnotherReleaseIsAMismatch(string file, string text, string detail)
    {
        File.WriteAllText(Pack(file), text);
        var result = Apply(_ => SignatureState.Valid, 1);
        Assert.Equal("pack-mismatch", result.Error);
        Assert.Equal(detail, result.Detail);
        AssertUntouched();
    }

    [Theory]
    [InlineData("pack/files/bin/a.dll", "corrupt-file")]
    [InlineData("install/same.txt", "missing-file")]
    public void AFileThatDiffersChangesNothing(string path, string error)
    {
        // Altering the packed bin/a.dll breaks its hash (corrupt-file); altering the installed
        // same.txt, which the pack does not carry, leaves no good copy (missing-file).
        File.WriteAllText(Path.Combine(_root, path), "changed");
        Assert.Equal(error, Apply(_ => SignatureState.Valid, 1).Error);
        AssertUntouched();
    }

    [Fact]
    public void AnUnsignedPartMayNotReplaceASignedOne()
    {
        // Installed paths count as validly signed and pack paths as unsigned, so the shipped
        // bin/a.dll would replace a signed copy with an unsigned one.
        var result = Apply(path => path.StartsWith(_job.InstallDirectory) ? SignatureState.Valid : SignatureState.NotSigned, 1);
        Assert.Equal("bad-signature", result.Error);
        Assert.Equal("bin/a.dll: it is not signed, but the installed copy is", result.Detail);
        AssertUntouched();
    }

    [Fact]
    public void AStepThatThrowsIsRolledBack()
    {
        // A folder where the last shipped file goes makes its copy throw after the others landed.
        _job.Files.Add(Write(Pack("files"), "z.txt", "z"));
        // The pack list is rewritten to include z.txt; otherwise the run would stop as a pack
        // mismatch before any copy.
        File.WriteAllText(Pack("release-files.txt"), new ReleaseFileList("2", _job.Files).Format());
        Directory.CreateDirectory(Install("z.txt"));
        var result = Apply(_ => SignatureState.Valid, 1);
        Assert.Equal("apply-failed", result.Error);
        // RolledBack must be set and the earlier replacements undone, which AssertUntouched
        // checks.
        Assert.True(result.RolledBack);
        AssertUntouched();
    }

    [Fact]
    public void AJobThatCannotBeReadExitsWithTwo()
    {
        // Exit code 2 covers both an absent job file and one without its required keys; neither
        // run writes a result file.
        Assert.Equal(2, Program.Apply(Path.Combine(_root, "absent.txt"), _ => SignatureState.Valid));
        File.WriteAllText(Path.Combine(_root, "job.txt"), "zenririo-update-job 1\nversion 2\n");
        Assert.Equal(2, Program.Apply(Path.Combine(_root, "job.txt"), _ => SignatureState.Valid));
        Assert.False(File.Exists(_job.ResultPath));
    }
}
