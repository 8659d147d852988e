/*
 * Tests ReachabilityProbe against TCP ports on the loopback address. The listener started for each
 * test instance gives a port that accepts connections. Each instance also has its own temporary
 * JSON file for AssetStore, which Dispose deletes. One test probes a batch once; the other runs
 * the periodic probe while the store is edited underneath it, then stops it.
 */
using System.Net;
using System.Net.Sockets;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Services;

public sealed class ReachabilityProbeTests : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// A new GUID per test instance keeps the store files of different tests apart.
    /// </summary>
    private readonly string _storePath = Path.Combine(Path.GetTempPath(), $"probe-{Guid.NewGuid():N}.json");

    public ReachabilityProbeTests() => _listener.Start();

    private int OpenPort => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose()
    {
        _listener.Stop();
        File.Delete(_storePath);
    }

    [Fact]
    public async Task BatchGivesLatencyForOpenPortAndNullForClosedOne()
    {
        // Binding and then releasing a port gives one with no listener behind it, for the probe
        // that must fail.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var open = Asset("open", OpenPort);
        var shut = Asset("shut", closedPort);

        // Results are keyed by asset id: a reachable asset maps to a latency value and an
        // unreachable one to null.
        var results = await new ReachabilityProbe().ProbeBatchAsync(new[] { open, shut });

        Assert.True(results[open.Id].HasValue);
        Assert.Null(results[shut.Id]);
    }

    [Fact]
    public async Task PeriodicProbeKeepsEditsRaisesCompletedAndStops()
    {
        var store = new AssetStore(_storePath);
        var asset = Asset("before", OpenPort);
        store.Save(new AssetStoreData { Assets = { asset } });
        var probe = new ReachabilityProbe();
        int rounds = 0;
        var completed = new TaskCompletionSource<List<ServerAsset>>();
        probe.ProbeCompleted += (_, changed) =>
        {
            Interlocked.Increment(ref rounds);
            completed.TrySetResult(changed);
        };

        probe.StartPeriodicProbe(1, new[] { asset }, store);
        // Edited in the store after the probe took its ids; the probe must not write it back.
        var data = store.Load();
        // The record with-copy changes only the stored asset; the in-memory asset handed to the
        // probe keeps its old name.
        store.Save(data with { Assets = new List<ServerAsset> { asset with { Name = "edited" } } });

        var changed = await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        probe.StopPeriodicProbe();
        int roundsAtStop = Volatile.Read(ref rounds);

        // The probe's result must merge into the edited record. The edited name stays, the probe
        // fields are filled in, and the event reports the stored version.
        var saved = Assert.Single(store.Load().Assets);
        Assert.Equal("edited", saved.Name);
        Assert.True(saved.LastProbeReachable);
        Assert.NotNull(saved.LastProbeAt);
        Assert.Equal("edited", Assert.Single(changed).Name);

        // Waiting 2.5 seconds after stopping gives any further round time to fire; the round count
        // must not change.
        await Task.Delay(2500);
        Assert.Equal(roundsAtStop, Volatile.Read(ref rounds));
    }

    private static ServerAsset Asset(string name, int port) => new() { Name = name, Host = "127.0.0.1", Port = port };
}
