using System.Text;
using VirtualTerminal.Interfaces;

namespace VirtualTerminal.Session;

/// <summary>
/// Base of the concrete sessions. Output raised before anyone listens is held and handed to the
/// first listener, so text that arrives between connecting and a control attaching is not lost.
/// </summary>
public abstract class TerminalSession : ITerminalSession, IDisposable
{
    private readonly object _outputGate = new();
    private StringBuilder? _heldOutput = new();
    private Action<string>? _output;
    private int _ended;

    public abstract string Title { get; }

    public event Action<string>? OutputReceived
    {
        add
        {
            // Delivered under the lock so newer output cannot overtake the held text.
            lock (_outputGate)
            {
                _output += value;
                string? held = _heldOutput?.ToString();
                _heldOutput = null;
                if (!string.IsNullOrEmpty(held))
                {
                    value?.Invoke(held);
                }
            }
        }
        remove
        {
            lock (_outputGate)
            {
                _output -= value;
            }
        }
    }

    public event EventHandler? Disconnected;

    public abstract void Write(string input);

    public abstract void Resize(int columns, int rows);

    public void Dispose()
    {
        // A session closed on purpose has not been ended by the remote, so no end is reported.
        Interlocked.Exchange(ref _ended, 1);
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected abstract void Dispose(bool disposing);

    protected bool HasEnded => Volatile.Read(ref _ended) != 0;

    protected void OnOutput(string text)
    {
        lock (_outputGate)
        {
            if (_heldOutput != null)
            {
                _heldOutput.Append(text);
                return;
            }
            _output?.Invoke(text);
        }
    }

    /// <summary>Reports the end once, however many paths notice it.</summary>
    protected void OnEnded()
    {
        if (Interlocked.Exchange(ref _ended, 1) == 0)
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }
}
