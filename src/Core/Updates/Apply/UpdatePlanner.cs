namespace ZenriRio.Core.Updates.Apply;

using System;
using System.Collections.Generic;

/// <summary>
/// Turns "what the release expects", "what the pack holds" and "what the
/// installation holds" into the list of edits the updater makes.
/// </summary>
public static class UpdatePlanner
{
    /// <summary>
    /// Builds the plan, or a failure code when it must not start.
    ///
    /// <paramref name="staged"/> holds every file of the pack. Those listed in
    /// <paramref name="expected"/> are replaced from the pack; a pack file whose
    /// size or hash differs is `corrupt-file`. Files not in the pack must
    /// already stand in the installation as expected and are left untouched;
    /// a file that is absent or differs there is `missing-file`. A pack file the
    /// release does not list is `pack-mismatch`.
    /// </summary>
    public static UpdatePlan Plan(
        IReadOnlyList<ReleaseFile> expected,
        IReadOnlyDictionary<string, FileFingerprint> staged,
        Func<string, FileFingerprint?> installed,
        Func<string, bool> installedExists,
        IEnumerable<string> previousList,
        IEnumerable<string> packDeletes)
    {
        // A null or empty list fails before any step is built, so a plan never holds only the
        // release-files.txt step.
        if (expected == null || expected.Count == 0)
        {
            return UpdatePlan.Failed("bad-job", "no files expected");
        }
        var steps = new List<PlanStep>();
        var unchanged = new List<string>();
        // Holds every listed path by RelativePath.Comparer. It is reused below to catch pack files
        // the release does not list, and to keep shipped files out of deletion.
        var seen = new HashSet<string>(RelativePath.Comparer);
        foreach (var file in expected)
        {
            if (!RelativePath.IsValid(file.Path))
            {
                return UpdatePlan.Failed("bad-job", "invalid path " + file.Path);
            }
            if (!seen.Add(file.Path))
            {
                return UpdatePlan.Failed("bad-job", "duplicate path " + file.Path);
            }
            if (staged.TryGetValue(file.Path, out var onPack))
            {
                if (!file.Matches(onPack))
                {
                    return UpdatePlan.Failed("corrupt-file", file.Path + ": pack has " + onPack + ", expected " + file.Fingerprint);
                }
                // The source lies under files/ in the pack, for example bin/a.dll is taken from
                // files/bin/a.dll.
                steps.Add(new PlanStep(PlanStepKind.Replace, file.Path, "files/" + file.Path));
            }
            else
            {
                // An absent file yields null, and Matches(null) is false, so absence also counts
                // as missing-file.
                var current = installed(file.Path);
                if (!file.Matches(current))
                {
                    return UpdatePlan.Failed(
                        "missing-file",
                        file.Path + ": not in the pack and " + (current == null ? "not installed" : "the installed copy differs"));
                }
                unchanged.Add(file.Path);
            }
        }
        // Every file in the pack must be one the release lists.
        foreach (var onPack in staged.Keys)
        {
            // This runs after the whole expected list is seen, so the order of pack entries does
            // not matter.
            if (!seen.Contains(onPack))
            {
                return UpdatePlan.Failed("pack-mismatch", "the pack holds " + onPack + ", which the new version does not list");
            }
        }
        // Previously listed or pack-deleted files that the new release no longer
        // ships and that are still installed.
        var deleted = new HashSet<string>(RelativePath.Comparer);
        // Either list may be null. Invalid, still-shipped or repeated paths are skipped without
        // failing, and only files that exist get a Delete step.
        foreach (var path in Concat(previousList, packDeletes))
        {
            if (!RelativePath.IsValid(path) || seen.Contains(path) || !deleted.Add(path))
            {
                continue;
            }
            if (installedExists(path))
            {
                steps.Add(new PlanStep(PlanStepKind.Delete, path, string.Empty));
            }
        }
        // Appended after every other step. Its source is the pack root, not files/.
        steps.Add(new PlanStep(PlanStepKind.Replace, "release-files.txt", "release-files.txt"));
        return UpdatePlan.Of(steps, unchanged);
    }

    /// <summary>
    /// Tolerates a null sequence on either side and keeps order: a first, then b.
    /// </summary>
    private static IEnumerable<string> Concat(IEnumerable<string> a, IEnumerable<string> b)
    {
        if (a != null) { foreach (var x in a) { yield return x; } }
        if (b != null) { foreach (var x in b) { yield return x; } }
    }
}
