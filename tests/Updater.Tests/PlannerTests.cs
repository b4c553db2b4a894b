/*
 * Feeds UpdatePlanner.Plan hand-made inputs and checks either its ordered steps or the single
 * error it returns. Plan builds the staged pack files and answers every installed lookup with one
 * fingerprint. It treats every installed path except absent.txt as present, and passes fixed
 * installed and delete lists. SignaturePolicy is tested on its own: which names need a signature,
 * and which pairs of new and installed signature states pass.
 */
namespace ZenriRio.Tests;

using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZenriRio.Core.Updates.Apply;
using static FormatTests;

public class PlannerTests
{
    private static readonly ReleaseFile Shipped = new ReleaseFile("bin/a.dll", 1, A);
    private static readonly ReleaseFile Kept = new ReleaseFile("b.txt", 2, B);

    private static UpdatePlan Plan(IReadOnlyList<ReleaseFile> expected, FileFingerprint? onPack, FileFingerprint? installed, params string[] extraOnPack)
    {
        var staged = new Dictionary<string, FileFingerprint>(RelativePath.Comparer);
        if (onPack.HasValue)
        {
            // Staged keys use RelativePath.Comparer, so the uppercase key still stands for
            // bin/a.dll.
            staged["BIN/A.DLL"] = onPack.Value;
        }
        foreach (var path in extraOnPack)
        {
            staged[path] = Shipped.Fingerprint;
        }
        // The installed list holds old.txt, b.txt and absent.txt, and the delete list holds
        // gone.txt, OLD.TXT and ../x. The plan must therefore merge the case duplicate and drop
        // the bad path.
        return UpdatePlanner.Plan(expected, staged, path => installed, path => path != "absent.txt", new[] { "old.txt", "b.txt", "absent.txt" }, new[] { "gone.txt", "OLD.TXT", "../x" });
    }

    [Fact]
    public void PlansReplaceUnchangedAndDeleteSteps()
    {
        var plan = Plan(new[] { Shipped, Kept }, Shipped.Fingerprint, Kept.Fingerprint);
        Assert.False(plan.IsFailed);
        // The shipped file is replaced from files/, b.txt matches its installed copy and only
        // appears in Unchanged, and the new list is replaced last.
        Assert.Equal(
            new[] { "Replace bin/a.dll files/bin/a.dll", "Delete old.txt ", "Delete gone.txt ", "Replace release-files.txt release-files.txt" },
            plan.Steps.Select(s => s.Kind + " " + s.Path + " " + s.Source));
        Assert.Equal(new[] { "b.txt" }, plan.Unchanged);
    }

    [Fact]
    public void RefusesToStartOnEachFailure()
    {
        void Fails(UpdatePlan plan, string error, string detail)
        {
            Assert.True(plan.IsFailed);
            Assert.Equal(error, plan.Error);
            Assert.Equal(detail, plan.Detail);
            Assert.Empty(plan.Steps);
        }
        // Every failure gives an error code, a detail and no steps at all, so nothing runs once
        // any check fails.
        Fails(Plan(new ReleaseFile[0], null, null), "bad-job", "no files expected");
        Fails(Plan(new[] { new ReleaseFile("../a", 1, A) }, null, null), "bad-job", "invalid path ../a");
        Fails(Plan(new[] { Kept, new ReleaseFile("B.TXT", 1, A) }, null, Kept.Fingerprint), "bad-job", "duplicate path B.TXT");
        // The staged copy carries Kept's fingerprint, so the detail reports 2 bytes and B against
        // the expected 1 byte and A.
        Fails(
            Plan(new[] { Shipped }, Kept.Fingerprint, null),
            "corrupt-file",
            "bin/a.dll: pack has 2 bytes, sha256 " + B + ", expected 1 bytes, sha256 " + A);
        Fails(Plan(new[] { Kept }, null, null), "missing-file", "b.txt: not in the pack and not installed");
        Fails(Plan(new[] { Kept }, null, Shipped.Fingerprint), "missing-file", "b.txt: not in the pack and the installed copy differs");
        // A staged file the new list does not name is a pack mismatch, not something to skip.
        Fails(Plan(new[] { Shipped }, Shipped.Fingerprint, null, "extra.txt"), "pack-mismatch", "the pack holds extra.txt, which the new version does not list");
    }

    [Fact]
    public void SignaturePolicyRefusesInvalidAndDowngradedParts()
    {
        // The check ignores case and looks at the last extension only, so a.dll.bak falls outside
        // the policy.
        Assert.True(SignaturePolicy.AppliesTo("bin/APP.EXE"));
        Assert.True(SignaturePolicy.AppliesTo("a.dll"));
        Assert.False(SignaturePolicy.AppliesTo("a.dll.bak"));
        // An invalid signature is refused even with no installed copy. An unsigned file is refused
        // only over a validly signed one, and passes over no copy or an invalid one.
        Assert.False(SignaturePolicy.Allows(SignatureState.Invalid, null, out var reason));
        Assert.Equal("its signature is not valid", reason);
        Assert.False(SignaturePolicy.Allows(SignatureState.NotSigned, SignatureState.Valid, out reason));
        Assert.Equal("it is not signed, but the installed copy is", reason);
        Assert.True(SignaturePolicy.Allows(SignatureState.NotSigned, null, out _));
        Assert.True(SignaturePolicy.Allows(SignatureState.NotSigned, SignatureState.Invalid, out _));
        Assert.True(SignaturePolicy.Allows(SignatureState.Valid, SignatureState.Valid, out _));
    }
}
