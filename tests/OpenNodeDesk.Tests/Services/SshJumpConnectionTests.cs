/*
 * Tests SshJumpConnection against the SshdFixture server. Create logs in to a jump host and opens
 * a loopback forward to a target. The first test shows that the forward reaches an SSH server and
 * carries a full shell session. The second gives the wrong key and checks both the exception and,
 * through /proc, that no TCP socket stays open. The collection disables parallel runs so other
 * tests' sockets do not disturb the count.
 */
using System.Text;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using Renci.SshNet;
using Renci.SshNet.Common;
using VirtualTerminal;
using Xunit;

namespace OpenNodeDesk.Tests.Services;

// Run alone, so the socket count in the failure test sees no other test's sockets.
[CollectionDefinition(nameof(SshJumpConnectionTests), DisableParallelization = true)]
public sealed class SshJumpConnectionCollection;

[Collection(nameof(SshJumpConnectionTests))]
public sealed class SshJumpConnectionTests : IClassFixture<SshdFixture>
{
    private readonly SshdFixture _sshd;

    public SshJumpConnectionTests(SshdFixture sshd) => _sshd = sshd;

    /// <summary>
    /// A new asset on each access, logging in to the fixture's sshd as the current user.
    /// </summary>
    private ServerAsset JumpAsset => new() { Host = "127.0.0.1", Port = _sshd.Port, Username = _sshd.UserName };

    [Fact]
    public async Task ForwardLeadsThroughJumpHostToTarget()
    {
        // The jump host and the target are the same sshd.
        using var hop = SshJumpConnection.Create(JumpAsset, null, _sshd.KeyPath, "127.0.0.1", _sshd.Port);

        // A raw TCP read through the forward must return the server's identification line. This
        // shows the loopback port leads to an SSH server before a session is tried over it.
        using (var raw = new System.Net.Sockets.TcpClient(hop.LoopbackHost, hop.LoopbackPort))
        using (var reader = new StreamReader(raw.GetStream()))
        {
            Assert.StartsWith("SSH-2.0", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        }

        // The session connects to the loopback end of the forward, not to the sshd port, so its
        // shell traffic passes through the jump host.
        using var session = new SecureShellSession(hop.LoopbackHost, hop.LoopbackPort, _sshd.UserName,
            new IPrivateKeySource[] { new PrivateKeyFile(_sshd.KeyPath) });
        var output = new StringBuilder();
        session.OutputReceived += text => { lock (output) output.Append(text); };
        await session.ConnectAsync();
        // The shell computes 42, so seeing hop-42 shows the command ran; the echoed input holds
        // only the unexpanded expression.
        session.Write("echo hop-$((40+2))\r");

        // Polls every 50 ms for up to 15 seconds; on failure the assertion message shows all
        // output received.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!Seen(output, "hop-42") && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(Seen(output, "hop-42"), output.ToString());
    }

    [Fact]
    public void WrongKeyThrowsAndLeavesNothingOpen()
    {
        // Sockets are counted before Create, so a connection left behind by the failed attempt
        // shows up as a difference.
        int before = OpenTcpSockets();

        Assert.Throws<SshAuthenticationException>(() =>
            SshJumpConnection.Create(JumpAsset, null, _sshd.WrongKeyPath, "127.0.0.1", _sshd.Port));

        Assert.Equal(before, OpenTcpSockets());
    }

    private static bool Seen(StringBuilder output, string text)
    {
        // Takes the same lock the output handler appends under.
        lock (output) return output.ToString().Contains(text);
    }

    /// <summary>This process's IPv4 TCP sockets that are listening or connected, read from /proc.</summary>
    private static int OpenTcpSockets()
    {
        // Each descriptor linking to socket:[inode] contributes its inode; for example,
        // socket:[12345] gives 12345. The rows of /proc/net/tcp counted are those in state 0A
        // (listening) or 01 (established) whose inode is in that set. IPv6 sockets, listed in
        // /proc/net/tcp6, are not counted.
        var inodes = Directory.GetFiles("/proc/self/fd")
            .Select(fd => new FileInfo(fd).LinkTarget)
            .Where(target => target?.StartsWith("socket:[") == true)
            .Select(target => target!["socket:[".Length..^1])
            .ToHashSet();
        // Columns: sl local remote state ... inode (the tenth).
        return File.ReadLines("/proc/net/tcp").Skip(1)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Count(f => (f[3] == "0A" || f[3] == "01") && inodes.Contains(f[9]));
    }
}
