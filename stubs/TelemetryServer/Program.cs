// A stand-in for the telemetry service, for trying the updater's install-result report on this
// machine. It listens on 127.0.0.1 at the port given as its argument, takes the events the
// updater posts, and prints each one as a line of JSON.
namespace ZenriRio.Stubs.TelemetryServer;

using System;
using System.IO;
using System.Net;
using System.Text.Json;

internal static class Program
{
    private const string EventPath = "/api/simulator-telemetry.php/event.txt";

    public static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: TelemetryServer <port>");
            return 2;
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.Error.WriteLine("listening on http://127.0.0.1:" + port + EventPath);
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != EventPath)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                context.Response.StatusCode = Accept(reader.ReadToEnd()) ? 200 : 400;
            }
            context.Response.Close();
        }
    }

    /// <summary>Prints the events of a valid body and tells whether it was valid.</summary>
    private static bool Accept(string body)
    {
        JsonElement root;
        try
        {
            root = JsonDocument.Parse(body).RootElement;
        }
        catch (JsonException)
        {
            return false;
        }
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number || schema.GetRawText() != "1"
            || !root.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array || events.GetArrayLength() == 0)
        {
            return false;
        }
        foreach (var item in events.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("event", out _) || !item.TryGetProperty("app_version", out _))
            {
                return false;
            }
        }
        foreach (var item in events.EnumerateArray())
        {
            Console.WriteLine(JsonSerializer.Serialize(item));
        }
        return true;
    }
}
