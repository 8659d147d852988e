// Stand-in for the asset API that FastRdpApiClient reads, for trying the cloud sync dialog (FastRdpSyncDialog) on a
// machine without the real service. It is not the real service: it only answers every GET with
// the JSON array of assets read from a file, and, when given a token, answers 401 to any request
// that lacks "Authorization: Bearer <token>".
//
// Usage: dotnet run --project stubs/FastRdpApi -- <port> <assets.json> [token]
using System.Net;
using System.Text;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: FastRdpApi <port> <assets.json> [token]");
    return 2;
}

var file = args[1];
var token = args.Length > 2 ? args[2] : null;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    var response = context.Response;
    if (token != null && context.Request.Headers["Authorization"] != $"Bearer {token}")
    {
        response.StatusCode = 401;
    }
    else
    {
        // Read on every request, so edits to the file show up without a restart.
        var body = Encoding.UTF8.GetBytes(File.ReadAllText(file));
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }
    response.Close();
}
