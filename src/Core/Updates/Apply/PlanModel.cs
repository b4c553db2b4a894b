/*
 * Defines the records that pass between the application, an update pack and the updater: file
 * rules, the release file list, the pack's info, the job, its result and the planner's steps. Each
 * text form begins with its magic and format 1, and is read through LineText.TryRead. Each
 * TryParse then checks its own keys and reports an error string instead of throwing, and each
 * Format writes back the keys that TryParse reads. Files are compared only by their fingerprint,
 * size plus hash. UpdatePlan carries either ordered steps or a failure code.
 */
namespace ZenriRio.Core.Updates.Apply;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// A relative path together with its expected size and lower-case hex SHA-256.
/// </summary>
public sealed class ReleaseFile
{
    public ReleaseFile(string path, long size, string sha256)
    {
        // The path is only null-checked here; ReleaseFileList's constructor and
        // LineText.TryReadFileLine are where it is validated.
        Path = path ?? throw new ArgumentNullException(nameof(path));
        Size = size;
        // Trimming and lower-casing mean a hash given as " ABCD" and one given as "abcd" produce
        // equal fingerprints; a null hash becomes empty and the size is stored unchecked.
        Sha256 = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>Relative to the installation directory.</summary>
    public string Path { get; }

    public long Size { get; }

    public string Sha256 { get; }

    /// <summary>
    /// Built anew on each read from Size and Sha256; the path takes no part, so two files at
    /// different paths with equal contents have equal fingerprints.
    /// </summary>
    public FileFingerprint Fingerprint => new FileFingerprint(Size, Sha256);

    /// <summary>Whether this file matches the expectation exactly.</summary>
    public bool Matches(FileFingerprint? actual)
    {
        // A null fingerprint, which is how an absent file is passed in, never matches; otherwise
        // size and hash must both be equal.
        return actual.HasValue && actual.Value.Equals(Fingerprint);
    }
}

/// <summary>The files a release ships, as listed in release-files.txt.</summary>
public sealed class ReleaseFileList
{
    /// <summary>
    /// TryRead rejects any text whose first non-blank, non-# line does not begin with this key
    /// followed by a format number of at least 1.
    /// </summary>
    public const string Magic = "zenririo-release-files";

    /// <summary>
    /// Keyed with RelativePath.Comparer, so Contains, Find and SameEntries follow that comparer's
    /// notion of equal paths rather than plain string equality.
    /// </summary>
    private readonly Dictionary<string, ReleaseFile> _byPath;

    public ReleaseFileList(string version, IEnumerable<ReleaseFile> files)
    {
        Version = (version ?? string.Empty).Trim();
        // The List constructor copies the sequence, so later changes to the caller's collection do
        // not reach Files or the index; a null sequence throws before anything is built.
        Files = new List<ReleaseFile>(files ?? throw new ArgumentNullException(nameof(files)));
        _byPath = new Dictionary<string, ReleaseFile>(RelativePath.Comparer);
        foreach (var file in Files)
        {
            // Invalid or repeated paths throw ArgumentException, so an instance always holds
            // distinct valid paths; TryParse checks both first so that parsed input fails with an
            // error string instead.
            if (!RelativePath.IsValid(file.Path))
            {
                throw new ArgumentException("Invalid release path: " + file.Path);
            }
            if (_byPath.ContainsKey(file.Path))
            {
                throw new ArgumentException("Duplicate release path: " + file.Path);
            }
            _byPath[file.Path] = file;
        }
    }

    public string Version { get; }

    public IReadOnlyList<ReleaseFile> Files { get; }

    public bool Contains(string path) => _byPath.ContainsKey(path);

    /// <summary>
    /// Returns null for a path not in the list instead of throwing.
    /// </summary>
    public ReleaseFile Find(string path) => _byPath.TryGetValue(path, out var f) ? f : null;

    /// <summary>
    /// Whether <paramref name="other"/> names the same set of files with the
    /// same sizes and hashes.
    /// </summary>
    public bool SameEntries(IReadOnlyList<ReleaseFile> other, out string difference)
    {
        difference = string.Empty;
        // Counts are compared first, so each lookup below only has to show that every entry of
        // other is present here with the same fingerprint. For example, 3 local files against 2 in
        // other gives "3 files instead of 2", with this list's count first.
        if (other.Count != Files.Count)
        {
            difference = Files.Count + " files instead of " + other.Count;
            return false;
        }
        foreach (var file in other)
        {
            var local = Find(file.Path);
            if (local == null)
            {
                difference = "missing " + file.Path;
                return false;
            }
            // Fingerprint equality covers size as well as hash, so an equal hash with a different
            // size still counts as different.
            if (!local.Fingerprint.Equals(file.Fingerprint))
            {
                difference = "different " + file.Path;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Produces the magic with format 1, a version line, then one "&lt;sha256&gt; &lt;size&gt;
    /// &lt;path&gt;" line per file in list order, each ended by a bare \n, which TryParse reads
    /// back.
    /// </summary>
    public string Format()
    {
        var builder = new StringBuilder();
        builder.Append(Magic).Append(" 1\n");
        builder.Append("version ").Append(Version).Append('\n');
        foreach (var file in Files)
        {
            builder.Append(LineText.FileLine(file)).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Every key other than "version" is taken as a hash, with its value as "&lt;size&gt;
    /// &lt;path&gt;". For example, "&lt;sha256&gt; 42 bin/app.dll" reaches TryReadFileLine as the
    /// hash plus "42 bin/app.dll", which is split at the first space into size 42 and path
    /// bin/app.dll, so a path may itself contain spaces.
    /// </summary>
    public static bool TryParse(string text, out ReleaseFileList list, out string error)
    {
        list = null;
        if (!LineText.TryRead(text, Magic, out var lines, out error))
        {
            return false;
        }
        var version = string.Empty;
        var files = new List<ReleaseFile>();
        var seen = new HashSet<string>(RelativePath.Comparer);
        foreach (var pair in lines)
        {
            if (pair.Key == "version")
            {
                // A later version line overwrites an earlier one, and the line may appear anywhere
                // after the header, because only the value left after the loop is checked.
                version = pair.Value.Trim();
                continue;
            }
            if (!LineText.TryReadFileLine(pair.Key, pair.Value, out var file))
            {
                error = "bad file line: " + pair.Key + " " + pair.Value;
                return false;
            }
            // The duplicate check uses the same comparer as the constructor, so duplicates are
            // reported here and the constructor below does not throw on parsed input.
            if (!seen.Add(file.Path))
            {
                error = "duplicate path " + file.Path;
                return false;
            }
            files.Add(file);
        }
        if (version.Length == 0)
        {
            error = "version missing";
            return false;
        }
        list = new ReleaseFileList(version, files);
        error = string.Empty;
        return true;
    }

    /// <summary>Reads the file from an installation directory.</summary>
    public static ReleaseFileList Load(string path, out string error)
    {
        error = string.Empty;
        try
        {
            if (!System.IO.File.Exists(path))
            {
                error = "no " + System.IO.Path.GetFileName(path);
                return null;
            }
            return TryParse(System.IO.File.ReadAllText(path, LineText.Utf8), out var list, out error) ? list : null;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }
}

/// <summary>update info: what a pack holds besides its files.</summary>
public sealed class UpdatePackInfo
{
    /// <summary>
    /// The magic of the pack's update-info.txt, which the updater reads before anything else in the
    /// pack.
    /// </summary>
    public const string Magic = "zenririo-update-pack";

    /// <summary>
    /// Stores the values unchecked; the rules about kind, version, from and delete paths are
    /// enforced only by TryParse.
    /// </summary>
    public UpdatePackInfo(PackKind kind, string version, string from, IReadOnlyList<string> deletes)
    {
        Kind = kind;
        Version = version;
        From = from;
        Deletes = deletes;
    }

    public PackKind Kind { get; }

    public string Version { get; }

    /// <summary>The release a delta expects. Empty for a full pack.</summary>
    public string From { get; }

    /// <summary>Previously listed files the new version no longer ships.</summary>
    public IReadOnlyList<string> Deletes { get; }

    /// <summary>
    /// Unknown keys are skipped and repeated single keys overwrite; delete lines build up in file
    /// order. A kind other than full or delta fails the parse.
    /// </summary>
    public static bool TryParse(string text, out UpdatePackInfo info, out string error)
    {
        info = null;
        if (!LineText.TryRead(text, Magic, out var lines, out error))
        {
            return false;
        }
        PackKind? kind = null;
        var version = string.Empty;
        var from = string.Empty;
        var deletes = new List<string>();
        foreach (var pair in lines)
        {
            switch (pair.Key)
            {
                case "kind":
                    switch (pair.Value.Trim())
                    {
                        case "full": kind = PackKind.Full; break;
                        case "delta": kind = PackKind.Delta; break;
                        default:
                            error = "unknown pack kind " + pair.Value.Trim();
                            return false;
                    }
                    break;
                case "version":
                    version = pair.Value.Trim();
                    break;
                case "from":
                    from = pair.Value.Trim();
                    break;
                case "delete":
                    // The delete value is not trimmed, so any trailing spaces become part of the
                    // path that is checked and later deleted.
                    if (!RelativePath.IsValid(pair.Value))
                    {
                        error = "bad delete path " + pair.Value;
                        return false;
                    }
                    deletes.Add(pair.Value);
                    break;
            }
        }
        if (!kind.HasValue || version.Length == 0)
        {
            error = "kind or version missing";
            return false;
        }
        // A delta must name the release it applies on; a full pack may carry a from line, which is
        // kept but not required.
        if (kind.Value == PackKind.Delta && from.Length == 0)
        {
            error = "a delta without from";
            return false;
        }
        info = new UpdatePackInfo(kind.Value, version, from, deletes);
        error = string.Empty;
        return true;
    }

    public string Format()
    {
        var builder = new StringBuilder();
        builder.Append(Magic).Append(" 1\n");
        builder.Append("kind ").Append(Kind == PackKind.Delta ? "delta" : "full").Append('\n');
        builder.Append("version ").Append(Version).Append('\n');
        // From is written only for a delta, so a full pack's From does not survive Format and
        // TryParse.
        if (Kind == PackKind.Delta)
        {
            builder.Append("from ").Append(From).Append('\n');
        }
        foreach (var path in Deletes)
        {
            builder.Append("delete ").Append(path).Append('\n');
        }
        return builder.ToString();
    }
}

/// <summary>
/// The update job: one key and value per line after the magic and format
/// number. Values are single-line and may contain spaces. The restart path
/// must be relative, every file line carries a relative path, its size and
/// a lower-case hex SHA-256, and no path may repeat.
/// </summary>
public sealed class UpdateJob
{
    /// <summary>
    /// The magic of the job file the application writes for the updater.
    /// </summary>
    public const string Magic = "zenririo-update-job";

    /// <summary>version</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>from — the version installed before the update.</summary>
    public string From { get; set; } = string.Empty;

    public PackKind Kind { get; set; }

    /// <summary>pack — where the update pack's files are.</summary>
    public string PackPath { get; set; } = string.Empty;

    /// <summary>install — the directory to update.</summary>
    public string InstallDirectory { get; set; } = string.Empty;

    /// <summary>restart — the executable to start again, relative to the installation.</summary>
    public string Restart { get; set; } = string.Empty;

    /// <summary>restartArgs — arguments for that executable.</summary>
    public string RestartArguments { get; set; } = string.Empty;

    /// <summary>result — where the outcome is written.</summary>
    public string ResultPath { get; set; } = string.Empty;

    /// <summary>log — may be empty.</summary>
    public string LogPath { get; set; } = string.Empty;

    /// <summary>pid — written only when positive.</summary>
    public int ProcessId { get; set; }

    /// <summary>
    /// One rule per file: relative path, expected size, lower-case hex SHA-256.
    /// </summary>
    public List<ReleaseFile> Files { get; } = new List<ReleaseFile>();

    /// <summary>The text of the job file.</summary>
    public string Format()
    {
        // Version, from, kind, pack, install and result are always written, even when empty.
        // Restart, restartArgs, pid and log are written only when set, in a fixed order.
        var builder = new StringBuilder();
        builder.Append(Magic).Append(" 1\n");
        Append(builder, "version", Version);
        Append(builder, "from", From);
        Append(builder, "kind", Kind == PackKind.Delta ? "delta" : "full");
        Append(builder, "pack", PackPath);
        Append(builder, "install", InstallDirectory);
        if (Restart.Length > 0)
        {
            Append(builder, "restart", Restart);
        }
        if (RestartArguments.Length > 0)
        {
            // Line breaks become spaces because TryRead splits the text at \n, and a break inside
            // the value would start a new key. Other values are written unchanged.
            Append(builder, "restartArgs", RestartArguments.Replace('\r', ' ').Replace('\n', ' '));
        }
        if (ProcessId > 0)
        {
            // Only a positive id is written; TryParse then leaves ProcessId at 0, which the
            // updater takes as "nothing to wait for".
            Append(builder, "pid", ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        Append(builder, "result", ResultPath);
        if (LogPath.Length > 0)
        {
            Append(builder, "log", LogPath);
        }
        foreach (var file in Files)
        {
            // The "file" key carries a three-field value, "<sha256> <size> <path>", which TryParse
            // splits further itself.
            builder.Append("file ").Append(LineText.FileLine(file)).Append('\n');
        }
        return builder.ToString();
    }

    private static void Append(StringBuilder builder, string key, string value)
    {
        builder.Append(key).Append(' ').Append(value).Append('\n');
    }

    /// <summary>
    /// Values are trimmed and unknown keys ignored. A kind other than "delta" reads as Full, and
    /// later duplicate keys overwrite earlier ones, except file lines, which add up.
    /// </summary>
    public static bool TryParse(string text, out UpdateJob job, out string error)
    {
        job = null;
        if (!LineText.TryRead(text, Magic, out var lines, out error))
        {
            return false;
        }
        var parsed = new UpdateJob();
        var paths = new HashSet<string>(RelativePath.Comparer);
        foreach (var pair in lines)
        {
            var value = pair.Value;
            switch (pair.Key)
            {
                case "version": parsed.Version = value.Trim(); break;
                case "from": parsed.From = value.Trim(); break;
                case "kind": parsed.Kind = value.Trim() == "delta" ? PackKind.Delta : PackKind.Full; break;
                case "pack": parsed.PackPath = value.Trim(); break;
                case "install": parsed.InstallDirectory = value.Trim(); break;
                case "restart": parsed.Restart = value.Trim(); break;
                case "restartArgs": parsed.RestartArguments = value.Trim(); break;
                case "result": parsed.ResultPath = value.Trim(); break;
                case "log": parsed.LogPath = value.Trim(); break;
                case "pid":
                    // NumberStyles.None accepts digits only, with no sign or spaces, so a negative
                    // pid fails the parse; "0" is accepted.
                    if (!int.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pid))
                    {
                        error = "bad pid";
                        return false;
                    }
                    parsed.ProcessId = pid;
                    break;
                case "file":
                    // Splits off the hash at the first space. For example, "<sha256> 42 a/b.txt"
                    // gives the hash and "42 a/b.txt", and a value that starts with a space or has
                    // none is rejected because split is then 0 or -1.
                    var split = value.IndexOf(' ');
                    if (split <= 0 || !LineText.TryReadFileLine(value.Substring(0, split), value.Substring(split + 1), out var file))
                    {
                        error = "bad file line: " + value;
                        return false;
                    }
                    if (!paths.Add(file.Path))
                    {
                        error = "duplicate path " + file.Path;
                        return false;
                    }
                    parsed.Files.Add(file);
                    break;
            }
        }
        // From, restart, restartArgs, log and pid may be absent; the four checked here may not.
        if (parsed.Version.Length == 0 || parsed.PackPath.Length == 0
            || parsed.InstallDirectory.Length == 0 || parsed.ResultPath.Length == 0)
        {
            error = "version, pack, install or result missing";
            return false;
        }
        if (parsed.Files.Count == 0)
        {
            error = "no files";
            return false;
        }
        // Restart is validated only when present, because an empty one means no restart.
        if (parsed.Restart.Length > 0 && !RelativePath.IsValid(parsed.Restart))
        {
            error = "bad restart path";
            return false;
        }
        job = parsed;
        error = string.Empty;
        return true;
    }
}

/// <summary>
/// The outcome of an apply run. Deliberately tiny.
/// </summary>
public sealed class UpdateResult
{
    /// <summary>
    /// The magic of the result file the updater writes and the application reads back.
    /// </summary>
    public const string Magic = "zenririo-update-result";

    public bool Ok { get; set; }

    public string Version { get; set; } = string.Empty;

    public string From { get; set; } = string.Empty;

    public PackKind Kind { get; set; }

    /// <summary>
    /// The error code when not OK, such as bad-job, missing-file, corrupt-file
    /// or pack-mismatch; "other" when a failed result names none.
    /// </summary>
    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Whether the previous installation was restored after a failure.
    /// </summary>
    public bool RolledBack { get; set; } = true;

    /// <summary>
    /// Free text; Format flattens its line breaks so it stays on one line.
    /// </summary>
    public string Detail { get; set; } = string.Empty;

    /// <summary>
    /// Accepts a null job, giving empty version and from and kind Full, so a failure can be
    /// reported even without a readable job; a null detail becomes empty.
    /// </summary>
    public static UpdateResult Failed(UpdateJob job, string error, string detail, bool rolledBack = true)
    {
        return new UpdateResult
        {
            Ok = false,
            Version = job?.Version ?? string.Empty,
            From = job?.From ?? string.Empty,
            Kind = job?.Kind ?? PackKind.Full,
            Error = error,
            Detail = detail ?? string.Empty,
            RolledBack = rolledBack
        };
    }

    /// <summary>
    /// Unlike Failed, this reads the job directly, so the job must not be null. Error stays empty
    /// and RolledBack keeps its default, and Format leaves both out for a success.
    /// </summary>
    public static UpdateResult Succeeded(UpdateJob job)
    {
        return new UpdateResult
        {
            Ok = true,
            Version = job.Version,
            From = job.From,
            Kind = job.Kind
        };
    }

    public string Format()
    {
        var builder = new StringBuilder();
        builder.Append(Magic).Append(" 1\n");
        builder.Append("ok ").Append(Ok ? "true" : "false").Append('\n');
        builder.Append("version ").Append(Version).Append('\n');
        builder.Append("from ").Append(From).Append('\n');
        builder.Append("kind ").Append(Kind == PackKind.Delta ? "delta" : "full").Append('\n');
        // Error and rolledBack are written only for a failure. TryParse then leaves RolledBack at
        // its default true for a success.
        if (!Ok)
        {
            builder.Append("error ").Append(Error).Append('\n');
            builder.Append("rolledBack ").Append(RolledBack ? "true" : "false").Append('\n');
        }
        if (Detail.Length > 0)
        {
            // Line breaks become spaces so the detail cannot split into extra key lines when
            // TryRead reads it back.
            builder.Append("detail ").Append(Detail.Replace('\r', ' ').Replace('\n', ' ')).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Only the ok line is required. Any value but "true" reads as false, and any rolledBack value
    /// but "false" reads as true, which matches the property's default.
    /// </summary>
    public static bool TryParse(string text, out UpdateResult result, out string error)
    {
        result = null;
        if (!LineText.TryRead(text, Magic, out var lines, out error))
        {
            return false;
        }
        // A fresh instance starts with RolledBack true, so a failure text that has no rolledBack
        // line reads as rolled back.
        var parsed = new UpdateResult();
        var haveOk = false;
        foreach (var pair in lines)
        {
            var value = pair.Value.Trim();
            switch (pair.Key)
            {
                case "ok":
                    parsed.Ok = value == "true";
                    haveOk = true;
                    break;
                case "version": parsed.Version = value; break;
                case "from": parsed.From = value; break;
                case "kind": parsed.Kind = value == "delta" ? PackKind.Delta : PackKind.Full; break;
                case "error": parsed.Error = value; break;
                case "rolledBack": parsed.RolledBack = value != "false"; break;
                case "detail": parsed.Detail = value; break;
            }
        }
        if (!haveOk)
        {
            error = "ok missing";
            return false;
        }
        if (!parsed.Ok && parsed.Error.Length == 0)
        {
            // A failure always carries a code after parsing; for example, "ok false" with no error
            // line gives Error "other".
            parsed.Error = "other";
        }
        result = parsed;
        error = string.Empty;
        return true;
    }
}

/// <summary>Full is the default, so an unset kind reads as Full.</summary>
public enum PackKind
{
    /// <summary>
    /// The first member, value 0, which is why an unset Kind property or a default PackKind is
    /// Full.
    /// </summary>
    Full,
    Delta
}

public enum PlanStepKind
{
    /// <summary>
    /// Replace copies Source from the pack over Path; Delete removes Path and has no source.
    /// </summary>
    Replace,
    Delete
}

/// <summary>One edit of the installation. Source is relative to the pack, empty for a delete.</summary>
public sealed class PlanStep
{
    /// <summary>
    /// No checks: the planner is the one that builds steps, and it validates paths before making
    /// them.
    /// </summary>
    public PlanStep(PlanStepKind kind, string path, string source)
    {
        Kind = kind;
        Path = path;
        Source = source;
    }

    public PlanStepKind Kind { get; }

    public string Path { get; }

    public string Source { get; }
}

/// <summary>The edits in order and the paths left as they are, or the code and detail of a failure.</summary>
public sealed class UpdatePlan
{
    /// <summary>
    /// Private, so plans are made only through Failed and Of.
    /// </summary>
    private UpdatePlan(string error, string detail, IReadOnlyList<PlanStep> steps, IReadOnlyList<string> unchanged)
    {
        Error = error;
        Detail = detail;
        Steps = steps;
        Unchanged = unchanged;
    }

    /// <summary>
    /// Failure is signalled only by a non-empty Error; Of always passes an empty one.
    /// </summary>
    public bool IsFailed => Error.Length > 0;

    public string Error { get; }

    public string Detail { get; }

    public IReadOnlyList<PlanStep> Steps { get; }

    public IReadOnlyList<string> Unchanged { get; }

    public static UpdatePlan Failed(string error, string detail)
    {
        // A failed plan carries empty step and unchanged lists, so code that walks them does
        // nothing.
        return new UpdatePlan(error, detail, Array.Empty<PlanStep>(), Array.Empty<string>());
    }

    public static UpdatePlan Of(IReadOnlyList<PlanStep> steps, IReadOnlyList<string> unchanged)
    {
        return new UpdatePlan(string.Empty, string.Empty, steps, unchanged);
    }
}
