/*
 * Runs Program.Main with the InstallResult argument against a local HttpListener, then checks the
 * JSON it posts and the exit code it returns. Main sends to the address in UPDATER_TELEMETRY_URL,
 * which PointAtFreePort sets after finding a free loopback port. It finds the port by binding a
 * probe to port 0 and then releasing it. Main returns the server's HTTP status when a server
 * answers. It returns 0 when nothing listens or when no version is given.
 */
namespace ZenriRio.Tests;

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;
using ZenriRio.Updater;

/// <summary>The only tests that set UPDATER_TELEMETRY_URL, so they run one after another.</summary>
public class InstallResultTests
{
    /// <summary>Points the report at a free loopback port and returns that port's prefix.</summary>
    private static string PointAtFreePort()
    {
        // Port 0 lets the system choose a free port; stopping the probe frees it for the
        // HttpListener that binds it next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        Environment.SetEnvironmentVariable("UPDATER_TELEMETRY_URL", prefix + "api/simulator-telemetry.php/event.txt");
        return prefix;
    }

    private static HttpListener Listen()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(PointAtFreePort());
        listener.Start();
        return listener;
    }

    private static JsonElement Report(int status, params string[] args)
    {
        using var listener = Listen();
        // The request is awaited before Main runs, and the continuation answers with the given
        // status so Main can return it.
        var received = listener.GetContextAsync();
        var answer = received.ContinueWith(t =>
        {
            using var reader = new StreamReader(t.Result.Request.InputStream);
            var body = reader.ReadToEnd();
            t.Result.Response.StatusCode = status;
            t.Result.Response.Close();
            return body;
        });
        Assert.Equal(status, Program.Main(args));
        // Reading answer.Result blocks until the body has been received and answered.
        return JsonDocument.Parse(answer.Result).RootElement;
    }

    [Fact]
    public void PostsTheCleanedReportAndReturnsTheStatus()
    {
        // The version carries a quote and a brace, yet the report must hold only 1.4.0; --test
        // sets the top-level test flag.
        var failed = Report(202, InstallResult.Argument, "--type", "new", "--result", "failure", "--version", "1.4.0\"}", "--error", "E_DISK", "--test");
        Assert.Equal(1, failed.GetProperty("schema").GetInt32());
        Assert.True(failed.GetProperty("test").GetBoolean());
        var properties = failed.GetProperty("events")[0].GetProperty("properties");
        Assert.Equal("1.4.0", properties.GetProperty("version").GetString());
        Assert.Equal("new", properties.GetProperty("install_type").GetString());
        Assert.Equal("failure", properties.GetProperty("result").GetString());
        Assert.Equal("E_DISK", properties.GetProperty("error_code").GetString());

        // A success drops the error code even when one is passed, and a 404 still comes back as
        // the exit code.
        var upgraded = Report(404, InstallResult.Argument, "--type", "upgrade", "--result", "success", "--version", "1.4.0", "--error", "E_DISK");
        Assert.False(upgraded.GetProperty("test").GetBoolean());
        properties = upgraded.GetProperty("events")[0].GetProperty("properties");
        Assert.Equal("upgrade", properties.GetProperty("install_type").GetString());
        Assert.Equal("success", properties.GetProperty("result").GetString());
        Assert.False(properties.TryGetProperty("error_code", out _));
    }

    [Fact]
    public void SendsNothingWithoutAVersionAndGivesZeroWithoutAServer()
    {
        using var listener = Listen();
        var received = listener.GetContextAsync();
        // Without --version nothing is sent, so the listener never receives a request.
        Assert.Equal(0, Program.Main(new[] { InstallResult.Argument, "--type", "new", "--result", "success" }));
        Assert.False(received.IsCompleted);

        // The port is freed with no listener on it, so sending fails, yet Main still returns 0.
        PointAtFreePort();
        Assert.Equal(0, Program.Main(new[] { InstallResult.Argument, "--type", "new", "--result", "success", "--version", "1" }));
    }
}
