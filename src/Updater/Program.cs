/*
 * The updater executable: it either reports an install outcome to the telemetry service or applies
 * an update job. Apply reads the job and waits for the process that started it to exit. It then
 * runs Update, writes the result file atomically, logs, and starts the restart program whether or
 * not the update worked. Update checks the pack against the job, fingerprints the staged files and
 * asks UpdatePlanner for steps. It also checks the signature of every executable it will replace
 * before changing anything. It then applies the steps with backups under the pack's backup folder,
 * undoing them in reverse on an exception.
 */
namespace ZenriRio.Updater;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using ZenriRio.Core.Updates.Apply;

/// <summary>
/// Reports the outcome of an install to the telemetry service. Best effort:
/// any failure returns 0, otherwise the HTTP status code is returned.
/// UPDATER_TELEMETRY_URL, when set, replaces the built-in address.
/// </summary>
internal static class InstallResult
{
    /// <summary>
    /// Main switches to telemetry mode only when this is the very first argument.
    /// </summary>
    public const string Argument = "--install-result";
    private const string Url = "https://telemetry.example/api/simulator-telemetry.php/event.txt";
    /// <summary>
    /// Used both as the HttpClient timeout and for the cancellation token, so the post gives up
    /// after two seconds either way.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    public static int Run(string[] args)
    {
        // Type and result are reduced to two values each, so anything but "upgrade" is reported as
        // "new" and anything but "success" as "failure".
        var type = Value(args, "--type") == "upgrade" ? "upgrade" : "new";
        var result = Value(args, "--result") == "success" ? "success" : "failure";
        // Cleaning keeps only characters that need no JSON escaping, which is what lets the body
        // be built by plain concatenation.
        var version = Clean(Value(args, "--version"), 32);
        var error = Clean(Value(args, "--error"), 32);
        var test = Array.IndexOf(args, "--test") >= 0;
        // Without a usable version nothing is sent, and 0 is returned as for any other failure.
        if (version.Length == 0)
        {
            return 0;
        }

        var os = Environment.OSVersion.Version;
        var body = new StringBuilder(400);
        body.Append("{\"schema\":1,\"app_version\":\"").Append(version).Append("\",\"test\":").Append(test ? "true" : "false");
        body.Append(",\"events\":[{\"event\":\"install_result\",\"app_version\":\"").Append(version).Append('"');
        body.Append(",\"event_id\":\"").Append(Guid.NewGuid().ToString("D")).Append('"');
        body.Append(",\"properties\":{\"install_type\":\"").Append(type).Append("\",\"result\":\"").Append(result).Append('"');
        body.Append(",\"version\":\"").Append(version).Append('"');
        body.Append(",\"windows_version\":\"").Append(os.Major).Append('.').Append(os.Minor).Append('.').Append(os.Build).Append('"');
        // The error code is sent only with a failure, and only if something remains after
        // cleaning.
        if (result == "failure" && error.Length > 0)
        {
            body.Append(",\"error_code\":\"").Append(error).Append('"');
        }
        body.Append("}}]}");

        try
        {
            using var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            using var client = new HttpClient(handler) { Timeout = Timeout };
            using var content = new StringContent(body.ToString(), new UTF8Encoding(false), "application/json");
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "zenriRioGolfSimulator/" + version + " (Windows)");
            using var cts = new CancellationTokenSource(Timeout);
            // The environment variable replaces the built-in address when set. The post is waited
            // on synchronously, and any status, successful or not, is returned as its number.
            using var response = client.PostAsync(Environment.GetEnvironmentVariable("UPDATER_TELEMETRY_URL") ?? Url, content, cts.Token).GetAwaiter().GetResult();
            return (int)response.StatusCode;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the value after the first occurrence of name; a name given as the last argument,
    /// with nothing after it, yields empty.
    /// </summary>
    private static string Value(string[] args, string name)
    {
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == name) return args[i + 1];
        }
        return string.Empty;
    }

    /// <summary>
    /// Keeps letters, digits and . _ + - : and stops once max characters are kept. For example,
    /// "1.2.3 (beta)" with max 32 becomes "1.2.3beta".
    /// </summary>
    private static string Clean(string value, int max)
    {
        var builder = new StringBuilder();
        foreach (var ch in value ?? string.Empty)
        {
            if (builder.Length >= max) break;
            if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '+' || ch == '-' || ch == ':')
            {
                builder.Append(ch);
            }
        }
        return builder.ToString();
    }
}

/// <summary>
/// Applies an update job to an installation, or hands --install-result on to InstallResult.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit codes: the HTTP status or 0 in telemetry mode, 2 for bad usage, otherwise Apply's 0, 1
    /// or 2.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == InstallResult.Argument)
        {
            return InstallResult.Run(args);
        }
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Updater <job file> | Updater " + InstallResult.Argument + " --type <upgrade|new> --result <success|failure> --version <v> [--error <code>] [--test]");
            return 2;
        }
        // The real signature check is passed in here; Apply takes it as a delegate, so another
        // checker can stand in for it.
        return Apply(args[0], Authenticode.StateOf);
    }

    /// <summary>
    /// Applies the job file and writes its result: 0 when the update succeeded, 1 when a failure
    /// result was written, 2 when the job cannot be read, so there is nowhere to write one.
    /// </summary>
    public static int Apply(string jobPath, Func<string, SignatureState> signatureOf)
    {
        UpdateJob job;
        try
        {
            // On a read or parse failure no result file is written, because the result path comes
            // from the job itself.
            if (!UpdateJob.TryParse(File.ReadAllText(jobPath, LineText.Utf8), out job, out var error))
            {
                Console.Error.WriteLine("bad job " + jobPath + ": " + error);
                return 2;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("cannot read job " + jobPath + ": " + ex.Message);
            return 2;
        }
        // Appends a line stamped with UTC time in the "u" format, or does nothing when the job
        // names no log. Exceptions from the append are not caught here.
        Action<string> log = line =>
        {
            if (job.LogPath.Length > 0)
            {
                File.AppendAllText(job.LogPath, DateTime.UtcNow.ToString("u") + " " + line + "\n", LineText.Utf8);
            }
        };
        // Waits without a time limit, so the installation is changed only after that process has
        // ended.
        if (job.ProcessId > 0)
        {
            try
            {
                using var process = Process.GetProcessById(job.ProcessId);
                process.WaitForExit();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                // The program that started the update is already gone.
            }
        }
        var result = Update(job, signatureOf, log);
        // The result is written before the restart, so the restarted program can read the outcome
        // at once.
        LineText.WriteAtomically(job.ResultPath, result.Format());
        log(result.Ok ? "updated to " + job.Version : "failed " + result.Error + ": " + result.Detail);
        if (job.Restart.Length > 0)
        {
            try
            {
                // The restart path is relative to the installation, which is also the working
                // directory. It runs after a failure too, when the previous files are in place
                // again.
                var start = new ProcessStartInfo(Path.GetFullPath(Path.Combine(job.InstallDirectory, job.Restart)), job.RestartArguments)
                {
                    WorkingDirectory = job.InstallDirectory,
                    UseShellExecute = false
                };
                Process.Start(start)?.Dispose();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cannot restart " + job.Restart + ": " + ex.Message);
            }
        }
        return result.Ok ? 0 : 1;
    }

    private static UpdateResult Update(UpdateJob job, Func<string, SignatureState> signatureOf, Action<string> log)
    {
        // info is set only when no mismatch is returned, and it is used below only on that path.
        var mismatch = PackMismatch(job, out var info);
        if (mismatch.Length > 0)
        {
            return UpdateResult.Failed(job, "pack-mismatch", mismatch);
        }
        // A missing or unreadable installed list is ignored, and null then means there are no
        // previously listed files to delete.
        var previous = ReleaseFileList.Load(Path.Combine(job.InstallDirectory, "release-files.txt"), out _);
        var staged = new Dictionary<string, FileFingerprint>(RelativePath.Comparer);
        var filesDir = Path.Combine(job.PackPath, "files");
        if (Directory.Exists(filesDir))
        {
            foreach (var file in Directory.EnumerateFiles(filesDir, "*", SearchOption.AllDirectories))
            {
                // Keys are made relative to files/ with '/' separators to match the job's paths.
                // For example, <pack>/files/bin/app.dll becomes "bin/app.dll", the same path whose
                // step Source is "files/bin/app.dll".
                staged[Path.GetRelativePath(filesDir, file).Replace(Path.DirectorySeparatorChar, '/')] = FileFingerprint.Of(file);
            }
        }
        // Maps a release-relative path to its location in the installation.
        Func<string, string> installed = path => Path.Combine(job.InstallDirectory, path);
        var plan = UpdatePlanner.Plan(
            job.Files,
            staged,
            path => File.Exists(installed(path)) ? FileFingerprint.Of(installed(path)) : null,
            path => File.Exists(installed(path)),
            previous?.Files.Select(f => f.Path),
            info.Deletes);
        if (plan.IsFailed)
        {
            return UpdateResult.Failed(job, plan.Error, plan.Detail);
        }
        // Every signature is checked before anything changes.
        foreach (var step in plan.Steps)
        {
            // Only Replace steps for .exe and .dll files are checked, so deletes and
            // release-files.txt are not. A target that is not installed gives a null current
            // state, which SignaturePolicy treats as a new part.
            if (step.Kind == PlanStepKind.Replace && SignaturePolicy.AppliesTo(step.Path))
            {
                var target = installed(step.Path);
                SignatureState? current = File.Exists(target) ? signatureOf(target) : null;
                if (!SignaturePolicy.Allows(signatureOf(Path.Combine(job.PackPath, step.Source)), current, out var reason))
                {
                    return UpdateResult.Failed(job, "bad-signature", step.Path + ": " + reason);
                }
            }
        }
        // Each changed file with its copy kept under backup/, or null for a file that was new.
        var changed = new List<KeyValuePair<string, string>>();
        // Each existing target is copied to backup/<path> inside the pack and recorded before it
        // is changed, so Undo can restore a file whose change threw midway. Delete steps are
        // backed up as well.
        try
        {
            foreach (var step in plan.Steps)
            {
                var target = installed(step.Path);
                string kept = null;
                if (File.Exists(target))
                {
                    kept = Path.Combine(job.PackPath, "backup", step.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(kept));
                    File.Copy(target, kept, true);
                }
                changed.Add(new KeyValuePair<string, string>(target, kept));
                if (step.Kind == PlanStepKind.Delete)
                {
                    File.Delete(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(job.PackPath, step.Source), target, true);
                }
                log(step.Kind.ToString().ToLowerInvariant() + " " + step.Path);
            }
            // Success is reported only after every step, including the final release-files.txt
            // copy, has gone through.
            return UpdateResult.Succeeded(job);
        }
        catch (Exception ex)
        {
            // Only here does RolledBack reflect a real undo. Failures returned earlier changed
            // nothing and keep Failed's default of true.
            return UpdateResult.Failed(job, "apply-failed", ex.Message, Undo(changed));
        }
    }

    /// <summary>Why the pack is not the one the job names, or empty when it is.</summary>
    private static string PackMismatch(UpdateJob job, out UpdatePackInfo info)
    {
        // Reads update-info.txt and compares its kind, version and, for a delta, from with the
        // job. It then checks that the pack's release-files.txt has the job's version and exactly
        // the job's entries.
        info = null;
        string error;
        try
        {
            if (!UpdatePackInfo.TryParse(File.ReadAllText(Path.Combine(job.PackPath, "update-info.txt"), LineText.Utf8), out info, out error))
            {
                return "update-info.txt: " + error;
            }
        }
        catch (Exception ex)
        {
            return "update-info.txt: " + ex.Message;
        }
        // A full pack's from is not compared: it replaces whatever is installed.
        if (info.Kind != job.Kind || info.Version != job.Version || (info.Kind == PackKind.Delta && info.From != job.From))
        {
            return "update-info.txt is " + info.Kind + " " + info.Version + " from '" + info.From + "', the job " + job.Kind + " " + job.Version + " from '" + job.From + "'";
        }
        var list = ReleaseFileList.Load(Path.Combine(job.PackPath, "release-files.txt"), out error);
        if (list == null)
        {
            return "release-files.txt: " + error;
        }
        if (list.Version != job.Version)
        {
            return "release-files.txt is for version " + list.Version;
        }
        // The pack's list is the receiver, so a count difference reads "<pack count> files instead
        // of <job count>".
        return list.SameEntries(job.Files, out var difference) ? string.Empty : "release-files.txt: " + difference;
    }

    /// <summary>Puts the kept files back and removes the new ones, last change first.</summary>
    private static bool Undo(List<KeyValuePair<string, string>> changed)
    {
        try
        {
            // Working from the last change back means a path recorded twice ends with its earliest
            // kept copy. A kept copy is put back and a file that had none is deleted.
            for (var i = changed.Count - 1; i >= 0; i--)
            {
                if (changed[i].Value != null)
                {
                    File.Copy(changed[i].Value, changed[i].Key, true);
                }
                else if (File.Exists(changed[i].Key))
                {
                    File.Delete(changed[i].Key);
                }
            }
            return true;
        }
        catch (Exception)
        {
            // Stops at the first exception, leaving earlier changes unreverted, and reports that
            // as not rolled back.
            return false;
        }
    }
}
