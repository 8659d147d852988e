/*
 * Tests SecureShellSession against the fixture's sshd. The cases cover output held until a
 * listener subscribes, window resizing, the Disconnected event on exit, decoding a multibyte
 * character split across reads, and failure with an unknown key. WaitFor polls the shared output
 * buffer under its lock until the expected text appears or the 15-second deadline passes.
 */
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using VirtualTerminal;
using Xunit;

namespace OpenNodeDesk.Tests.VirtualTerminalTests;

public sealed class SecureShellSessionTests : IClassFixture<SshdFixture>
{
    /// <summary>
    /// One deadline shared by WaitFor and by the wait for the Disconnected event.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private readonly SshdFixture _sshd;

    public SecureShellSessionTests(SshdFixture sshd)
    {
        _sshd = sshd;
    }

    [Fact]
    public async Task ShellRunsInputShowsHeldOutputFollowsResizeAndEndsOnExit()
    {
        using SecureShellSession session = NewSession(_sshd.KeyPath);
        // The handler is attached before connecting, so the end of the session cannot be missed.
        TaskCompletionSource ended = new();
        session.Disconnected += (_, _) => ended.TrySetResult();
        await session.ConnectAsync();

        // Written before anyone listens: the result must still reach the first listener.
        session.Write("echo vt-$((20+22))\r");
        // The pause lets the command's output arrive while no listener is attached yet.
        await Task.Delay(1000);
        StringBuilder output = new();
        session.OutputReceived += text => { lock (output) { output.Append(text); } };
        await WaitFor(output, "vt-42");

        // The resize asks for 100 columns and 30 rows; stty size prints rows first, hence "30
        // 100".
        session.Resize(100, 30);
        session.Write("stty size\r");
        await WaitFor(output, "30 100");

        // Leaving the shell must end the session and raise Disconnected within the deadline.
        session.Write("exit\r");
        await ended.Task.WaitAsync(Timeout);
    }

    [Fact]
    public async Task CharacterSplitAcrossReadsDecodesWhole()
    {
        using SecureShellSession session = NewSession(_sshd.KeyPath);
        StringBuilder output = new();
        session.OutputReceived += text => { lock (output) { output.Append(text); } };
        await session.ConnectAsync();

        // The euro sign's three bytes leave the server in two writes half a second apart.
        session.Write("printf '\\342'; sleep 0.5; printf '\\202\\254\\n'\r");
        await WaitFor(output, "€");
        lock (output)
        {
            // U+FFFD is the replacement character a decoder emits for bytes it cannot complete, so
            // its absence shows the split bytes were joined before decoding.
            Assert.DoesNotContain('\uFFFD', output.ToString());
        }
    }

    [Fact]
    public async Task UnknownKeyFailsToConnect()
    {
        using SecureShellSession session = NewSession(_sshd.WrongKeyPath);
        // The method group is passed, so ThrowsAsync calls ConnectAsync itself and awaits the
        // failure.
        await Assert.ThrowsAsync<SshAuthenticationException>(session.ConnectAsync);
    }

    private SecureShellSession NewSession(string keyPath)
    {
        return new SecureShellSession("127.0.0.1", _sshd.Port, _sshd.UserName,
            new IPrivateKeySource[] { new PrivateKeyFile(keyPath) });
    }

    private static async Task WaitFor(StringBuilder output, string expected)
    {
        DateTime deadline = DateTime.UtcNow + Timeout;
        while (true)
        {
            lock (output)
            {
                if (output.ToString().Contains(expected))
                {
                    return;
                }
                // The assertion runs inside the lock, so its message reads the buffer while no
                // handler is appending.
                Assert.True(DateTime.UtcNow < deadline, $"'{expected}' not seen in: {output}");
            }
            await Task.Delay(50);
        }
    }
}
