using System.Diagnostics;
using System.Net.Sockets;
using OpenNodeDesk.Models;

namespace OpenNodeDesk.Services;

/// <summary>
/// Checks whether assets accept a TCP connection on their port, once on request or on a timer.
/// Only the connection is opened; nothing is sent, so no protocol is spoken.
/// </summary>
public sealed class ReachabilityProbe
{
    private const int ConnectTimeoutMs = 3000;
    // Bounds the sockets open at once when a long list is probed.
    private const int MaxParallel = 16;

    private CancellationTokenSource? _periodic;

    /// <summary>
    /// Raised after each periodic round, with the assets it updated as they were saved. The round
    /// resumes on the starter's context where it has one, else on a worker thread.
    /// </summary>
    public event EventHandler<List<ServerAsset>>? ProbeCompleted;

    /// <summary>
    /// Maps each asset Id to its connect time in milliseconds, or null when the connection failed
    /// or timed out.
    /// </summary>
    public async Task<Dictionary<Guid, int?>> ProbeBatchAsync(IEnumerable<ServerAsset> assets)
    {
        using var gate = new SemaphoreSlim(MaxParallel);
        var tasks = assets.Select(async asset =>
        {
            await gate.WaitAsync();
            try
            {
                return (asset.Id, Latency: await ProbeOneAsync(asset.Host, asset.Port));
            }
            finally
            {
                gate.Release();
            }
        }).ToList();

        var results = new Dictionary<Guid, int?>();
        foreach (var (id, latency) in await Task.WhenAll(tasks))
        {
            results[id] = latency;
        }
        return results;
    }

    /// <summary>
    /// Replaces any running periodic probe. Only the Ids are taken from the given assets; each
    /// round reads the assets from the store, so a host changed meanwhile is probed at its new
    /// address.
    /// </summary>
    public void StartPeriodicProbe(int seconds, IEnumerable<ServerAsset> assets, AssetStore store)
    {
        StopPeriodicProbe();
        var ids = assets.Select(a => a.Id).ToHashSet();
        var cts = new CancellationTokenSource();
        _periodic = cts;
        _ = RunPeriodicAsync(TimeSpan.FromSeconds(seconds), ids, store, cts.Token);
    }

    public void StopPeriodicProbe()
    {
        _periodic?.Cancel();
        _periodic?.Dispose();
        _periodic = null;
    }

    private async Task RunPeriodicAsync(TimeSpan interval, HashSet<Guid> ids, AssetStore store, CancellationToken token)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                var targets = store.Load().Assets.Where(a => ids.Contains(a.Id)).ToList();
                var results = await ProbeBatchAsync(targets);
                // A round stopped while its connections were open writes nothing.
                if (token.IsCancellationRequested) return;

                // Loaded again after probing, so edits saved while the connections were open
                // are kept; only the two probe fields change.
                var data = store.Load();
                var now = DateTimeOffset.UtcNow;
                var changed = new List<ServerAsset>();
                var assets = data.Assets.Select(a =>
                {
                    if (!results.TryGetValue(a.Id, out var latency)) return a;
                    var updated = a with { LastProbeReachable = latency.HasValue, LastProbeAt = now };
                    changed.Add(updated);
                    return updated;
                }).ToList();
                store.Save(data with { Assets = assets });

                ProbeCompleted?.Invoke(this, changed);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped while waiting for the next tick.
        }
    }

    private static async Task<int?> ProbeOneAsync(string host, int port)
    {
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(ConnectTimeoutMs);
        var watch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, timeout.Token);
            return (int)watch.ElapsedMilliseconds;
        }
        catch
        {
            // Refused, unresolvable, unreachable or timed out all count as not reachable.
            return null;
        }
    }
}
