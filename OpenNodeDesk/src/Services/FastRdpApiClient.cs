using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpenNodeDesk.Models;

namespace OpenNodeDesk.Services;

/// <summary>
/// Reads the host list from the asset API: one GET returning a JSON array of assets whose
/// keys are ServerAsset's property names in any letter case.
/// </summary>
public sealed class FastRdpApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http = new();

    /// <summary>
    /// Each row becomes a new local asset; the remote id is kept in RemoteAssetId. Rows without a
    /// host are dropped. A non-success status throws an HttpRequestException that carries it.
    /// </summary>
    public async Task<List<ServerAsset>> FetchAssetsFromEndpointAsync(string baseUrl, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl);
        // The token is optional: an API without authentication gets no header at all.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();

        var rows = JsonNode.Parse(body, new JsonNodeOptions { PropertyNameCaseInsensitive = true })!.AsArray();
        var now = DateTimeOffset.UtcNow;
        var assets = new List<ServerAsset>();
        foreach (var node in rows)
        {
            if (node is not JsonObject row) continue;

            // The remote id may be a number or any string, not a Guid, so it is taken out before
            // the row is read as a ServerAsset; without it the asset gets a fresh local Id.
            string? remoteId = null;
            if (row.TryGetPropertyValue("id", out var idNode))
            {
                remoteId = idNode?.ToString();
                row.Remove("id");
            }

            var asset = row.Deserialize<ServerAsset>(JsonOptions);
            if (asset is null || string.IsNullOrWhiteSpace(asset.Host)) continue;

            assets.Add(asset with
            {
                RemoteAssetId = remoteId,
                LastSyncedAt = now,
                Protocol = string.IsNullOrWhiteSpace(asset.Protocol) ? ProtocolKeys.Rdp : asset.Protocol.Trim().ToLowerInvariant()
            });
        }
        return assets;
    }

    public void Dispose() => _http.Dispose();
}
