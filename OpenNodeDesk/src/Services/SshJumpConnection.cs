using OpenNodeDesk.Models;
using Renci.SshNet;

namespace OpenNodeDesk.Services;

/// <summary>
/// An SSH connection to a jump host that forwards a local loopback port to a target host and
/// port, so a second client can reach the target through LoopbackHost:LoopbackPort.
/// </summary>
public sealed class SshJumpConnection : IDisposable
{
    private const string LoopbackAddress = "127.0.0.1";

    private readonly SshClient _client;
    private readonly ForwardedPortLocal _forward;

    private SshJumpConnection(SshClient client, ForwardedPortLocal forward)
    {
        _client = client;
        _forward = forward;
    }

    public string LoopbackHost => LoopbackAddress;

    /// <summary>The port the system chose when the forward started.</summary>
    public int LoopbackPort => (int)_forward.BoundPort;

    /// <summary>
    /// Blocks while connecting. On failure everything opened so far is closed and SSH.NET's
    /// exception reaches the caller unchanged.
    /// </summary>
    public static SshJumpConnection Create(ServerAsset jumpAsset, string? password, string? keyPath,
                                           string targetHost, int targetPort)
    {
        var user = string.IsNullOrWhiteSpace(jumpAsset.Username) ? "root" : jumpAsset.Username;
        // A key path whose file is missing is ignored; the password given, else the one held for
        // the jump asset in memory, is used instead.
        var client = !string.IsNullOrEmpty(keyPath) && File.Exists(keyPath)
            ? new SshClient(jumpAsset.Host, jumpAsset.Port, user, new PrivateKeyFile(keyPath))
            : new SshClient(jumpAsset.Host, jumpAsset.Port, user,
                            !string.IsNullOrEmpty(password) ? password : jumpAsset.Password ?? "");

        // Port 0 lets the system pick a free port.
        var forward = new ForwardedPortLocal(LoopbackAddress, 0, targetHost, (uint)targetPort);
        try
        {
            client.Connect();
            client.AddForwardedPort(forward);
            forward.Start();
        }
        catch
        {
            forward.Dispose();
            client.Dispose();
            throw;
        }
        return new SshJumpConnection(client, forward);
    }

    public void Dispose()
    {
        _forward.Stop();
        _forward.Dispose();
        _client.Disconnect();
        _client.Dispose();
    }
}
