// A stand-in for the licensing server and the services-configuration server, which can't be had
// here. It is not the real server: it serves the remote services configuration JSON from a file
// at /config/<environment> and refuses every floating lease, license session and entitlement sync
// request with a problem+json error, so every licensing check in the client stays in force.
//
// Run: dotnet run stubs/LicensingServerStandIn.cs -- [port] [remote configuration file]
// (defaults: 5127 and stubs/remote-services-config.json)
using System;
using System.IO;
using System.Net;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 5127;
var configFile = args.Length > 1 ? args[1] : Path.Combine("stubs", "remote-services-config.json");

using var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Licensing server stand-in listening on http://localhost:{port}/ (configuration: {configFile})");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var path = request.Url.AbsolutePath;
    Console.WriteLine($"{request.HttpMethod} {path}");

    var (status, type, body) =
        request.HttpMethod == "GET" && path.StartsWith("/config/") && !path.Substring("/config/".Length).Contains('/')
            ? (200, "application/json", File.ReadAllText(configFile))
        : path.StartsWith("/v1/floating-leases") || path.StartsWith("/v1/license-sessions") || path.EndsWith("/license/sync")
            ? Problem(403, "Refused by the licensing server stand-in", $"{request.HttpMethod} {path}: this stand-in grants no lease, session or entitlement.")
            : Problem(404, "Not found", path);

    try
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
    catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException || e is IOException)
    {
        // The listener already answered (411 for a body without a length) or the client left.
    }
}

static (int, string, string) Problem(int status, string title, string detail) =>
    (status, "application/problem+json", $"{{\"type\":\"about:blank\",\"title\":\"{title}\",\"status\":{status},\"detail\":\"{detail.Replace("\"", "'")}\"}}");
