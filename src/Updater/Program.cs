namespace ZenriRio.Updater;

using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using ZenriRio.Core.Updates.Apply;

/// <summary>
/// Reports the outcome of an install to the telemetry service. Best effort:
/// any failure returns 0, otherwise the HTTP status code is returned.
/// </summary>
internal static class InstallResult
{
    public const string Argument = "--install-result";
    private const string Url = "https://telemetry.example/api/simulator-telemetry.php/event.txt";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    public static int Run(string[] args)
    {
        // Anything but upgrade or success maps to the other value, so only two values of each are
        // ever sent.
        var type = Value(args, "--type") == "upgrade" ? "upgrade" : "new";
        var result = Value(args, "--result") == "success" ? "success" : "failure";
        // Clean keeps only letters, digits and . _ + - :, at most 32 characters, so no quote or
        // backslash reaches the hand-built JSON.
        var version = Clean(Value(args, "--version"), 32);
        var error = Clean(Value(args, "--error"), 32);
        var test = Array.IndexOf(args, "--test") >= 0;
        // Without a version, nothing is sent and 0 is returned.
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
            // The same two-second limit applies to both the client and the token.
            using var cts = new CancellationTokenSource(Timeout);
            using var response = client.PostAsync(Url, content, cts.Token).GetAwaiter().GetResult();
            // Error statuses are returned as numbers. Only exceptions give 0.
            return (int)response.StatusCode;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static string Value(string[] args, string name)
    {
        // The first occurrence wins. A name in the last position has no value and gives empty.
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == name) return args[i + 1];
        }
        return string.Empty;
    }

    private static string Clean(string value, int max)
    {
        var builder = new StringBuilder();
        foreach (var ch in value ?? string.Empty)
        {
            // Only kept characters count toward max. char.IsLetterOrDigit also admits non-ASCII
            // letters.
            if (builder.Length >= max) break;
            if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '+' || ch == '-' || ch == ':')
            {
                builder.Append(ch);
            }
        }
        return builder.ToString();
    }
}
