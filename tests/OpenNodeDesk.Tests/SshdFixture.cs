using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace OpenNodeDesk.Tests;

/// <summary>
/// Runs a private sshd on 127.0.0.1 and a free port for one test class, with keys made by
/// ssh-keygen in a temporary folder. The current user logs in with KeyPath; WrongKeyPath is a key
/// the server does not know.
/// </summary>
public sealed class SshdFixture : IDisposable
{
    private readonly string _folder;
    private readonly Process _sshd;

    public SshdFixture()
    {
        _folder = Directory.CreateTempSubdirectory("sshd-fixture-").FullName;
        string hostKey = Path.Combine(_folder, "host_key");
        KeyPath = Path.Combine(_folder, "client_key");
        WrongKeyPath = Path.Combine(_folder, "wrong_key");
        foreach (string key in new[] { hostKey, KeyPath, WrongKeyPath })
        {
            Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {key}");
        }
        string authorizedKeys = Path.Combine(_folder, "authorized_keys");
        File.Copy(KeyPath + ".pub", authorizedKeys);
        // sshd refuses to start without its privilege separation folder.
        Directory.CreateDirectory("/run/sshd");

        Port = FreePort();
        ProcessStartInfo start = new("/usr/sbin/sshd",
            $"-D -e -f /dev/null -p {Port} -o ListenAddress=127.0.0.1 -h {hostKey} " +
            $"-o AuthorizedKeysFile={authorizedKeys} -o StrictModes=no -o PermitRootLogin=yes " +
            "-o UsePAM=no -o PidFile=none -o \"Subsystem=sftp internal-sftp\"")
        {
            RedirectStandardError = true,
        };
        _sshd = Process.Start(start)!;
        // The log is drained so a full pipe never stalls the server.
        _sshd.ErrorDataReceived += (_, _) => { };
        _sshd.BeginErrorReadLine();
        WaitUntilListening();
    }

    public int Port { get; }

    public string UserName { get; } = Environment.UserName;

    /// <summary>An OpenSSH-format ed25519 private key without a passphrase that the server accepts.</summary>
    public string KeyPath { get; }

    public string WrongKeyPath { get; }

    public void Dispose()
    {
        _sshd.Kill();
        _sshd.WaitForExit();
        _sshd.Dispose();
        Directory.Delete(_folder, true);
    }

    private void WaitUntilListening()
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using TcpClient probe = new();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (clock.Elapsed < TimeSpan.FromSeconds(10) && !_sshd.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Run(string file, string arguments)
    {
        using Process process = Process.Start(file, arguments);
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{file} {arguments} exited with {process.ExitCode}");
        }
    }
}
