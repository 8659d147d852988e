using System.Text;
using Renci.SshNet;
using VirtualTerminal.Session;

namespace VirtualTerminal;

/// <summary>
/// A terminal session over an SSH shell channel with an xterm terminal type.
/// </summary>
public sealed class SecureShellSession : TerminalSession
{
    private readonly SshClient _client;
    private ShellStream? _shell;
    private int _columns = 80;
    private int _rows = 24;
    private int _disposed;

    /// <summary>Uses a client made elsewhere, for example one that reaches the host through a jump host.</summary>
    public SecureShellSession(SshClient client)
    {
        _client = client;
        Title = $"{client.ConnectionInfo.Username}@{client.ConnectionInfo.Host}";
    }

    public SecureShellSession(string host, int port, string username, IPrivateKeySource[] keys)
        : this(new SshClient(host, port, username, keys))
    {
    }

    public SecureShellSession(string host, int port, string username, string password)
        : this(new SshClient(host, port, username, password))
    {
    }

    public override string Title { get; }

    /// <summary>
    /// Connects, opens the shell and starts reading. Connecting and opening the channel block, so
    /// both run on a worker thread; their errors reach the caller unchanged.
    /// </summary>
    public async Task ConnectAsync()
    {
        ShellStream shell = await Task.Run(() =>
        {
            _client.Connect();
            return _client.CreateShellStream("xterm", (uint)_columns, (uint)_rows, 0, 0, 4096);
        });
        _shell = shell;
        _client.ErrorOccurred += (_, _) => OnEnded();
        new Thread(() => ReadLoop(shell)) { IsBackground = true, Name = "SSH shell reader" }.Start();
    }

    public override void Write(string input)
    {
        ShellStream? shell = _shell;
        if (shell == null || HasEnded)
        {
            return;
        }
        shell.Write(input);
        shell.Flush();
    }

    public override void Resize(int columns, int rows)
    {
        _columns = columns;
        _rows = rows;
        if (!HasEnded)
        {
            _shell?.ChangeWindowSize((uint)columns, (uint)rows, 0, 0);
        }
    }

    private void ReadLoop(ShellStream shell)
    {
        // One decoder for the whole stream keeps a UTF-8 character split across two reads whole.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        byte[] bytes = new byte[4096];
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        try
        {
            int read;
            // Read returns 0 once the remote shell has closed the channel.
            while ((read = shell.Read(bytes, 0, bytes.Length)) > 0)
            {
                int count = decoder.GetChars(bytes, 0, read, chars, 0, false);
                if (count > 0)
                {
                    OnOutput(new string(chars, 0, count));
                }
            }
        }
        catch (Exception)
        {
            // A failed read means the stream was closed under the reader, by Dispose or a dropped
            // connection; either way the shell is gone.
        }
        OnEnded();
    }

    protected override void Dispose(bool disposing)
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _shell?.Dispose();
        _client.Dispose();
    }
}
