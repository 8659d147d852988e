/*
 * Tests FastRdpApiClient against OneShotServer, a loopback HttpListener that answers one request
 * with a chosen status and body and reports the Authorization header it received. The tests cover
 * turning JSON rows into new assets, sending a bearer token only when one is given, and surfacing
 * error statuses as HttpRequestException. Each test starts its own server, so header and status
 * checks see only that test's request.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Services;

public sealed class FastRdpApiClientTests
{
    private const string RemoteGuid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    [Fact]
    public async Task RowsBecomeNewAssetsAndRowsWithoutHostAreDropped()
    {
        // The rows mix property casings (ID, HOST, protocol) and id types (a number and a GUID
        // string). The expected results show names matched regardless of case, the protocol
        // lowered to ssh, and a missing protocol becoming rdp. Rows with a blank or absent host
        // are dropped.
        const string body = $$"""
            [
              { "ID": 17, "Name": "web", "HOST": "10.0.0.1", "protocol": "SSH", "port": 22 },
              { "id": "{{RemoteGuid}}", "name": "db", "host": "10.0.0.2" },
              { "id": 3, "name": "blank host", "host": " " },
              { "id": 4, "name": "no host" }
            ]
            """;
        using var server = new OneShotServer(200, body);

        using var client = new FastRdpApiClient();
        // An empty token is passed here; the Theory below covers the header.
        var assets = await client.FetchAssetsFromEndpointAsync(server.Url, "");

        Assert.Collection(assets,
            a =>
            {
                Assert.Equal(("17", "web", "10.0.0.1", 22, "ssh"), (a.RemoteAssetId, a.Name, a.Host, a.Port, a.Protocol));
                Assert.NotNull(a.LastSyncedAt);
            },
            a =>
            {
                Assert.Equal((RemoteGuid, "rdp"), (a.RemoteAssetId, a.Protocol));
                // The remote id is never taken as the local one.
                Assert.NotEqual(Guid.Parse(RemoteGuid), a.Id);
            });
        // Each row gets a fresh local id, distinct from the other row's and from the remote id.
        Assert.NotEqual(assets[0].Id, assets[1].Id);
    }

    [Theory]
    [InlineData("s3cret", "Bearer s3cret")]
    [InlineData(" ", null)]
    public async Task BearerTokenIsSentOnlyWhenGiven(string token, string? expectedHeader)
    {
        using var server = new OneShotServer(200, "[]");

        using var client = new FastRdpApiClient();
        await client.FetchAssetsFromEndpointAsync(server.Url, token);

        // Authorization completes only after the server has read the request and answered it.
        Assert.Equal(expectedHeader, await server.Authorization);
    }

    [Theory]
    [InlineData(401)]
    [InlineData(500)]
    public async Task ErrorStatusThrowsWithThatStatus(int status)
    {
        using var server = new OneShotServer(status, "[]");

        using var client = new FastRdpApiClient();
        // A token is passed, so only the status decides the outcome, and the exception's
        // StatusCode must carry that status.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.FetchAssetsFromEndpointAsync(server.Url, "t"));

        Assert.Equal((HttpStatusCode)status, ex.StatusCode);
    }

    /// <summary>Answers one request on 127.0.0.1 and records its Authorization header.</summary>
    private sealed class OneShotServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public OneShotServer(int status, string body)
        {
            // Binding port 0 lets the system choose a free port. The TcpListener is stopped so
            // that HttpListener can register the port under a prefix ending in a slash, which
            // HttpListener requires.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/assets/";
            free.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serving starts in the constructor, before the test sends its request, and the
            // returned task doubles as the recorded header.
            Authorization = Serve(status, body);
        }

        public string Url { get; }

        public Task<string?> Authorization { get; }

        private async Task<string?> Serve(int status, string body)
        {
            // Only one context is accepted, so the server answers a single request.
            var context = await _listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response completes it, so the client's request returns with the chosen
            // status and body.
            context.Response.Close();
            return context.Request.Headers["Authorization"];
        }

        /// <summary>
        /// Closing the listener releases the port when the test ends.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
