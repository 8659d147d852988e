/*
 * Holds the bindable state of one open remote session for a given ServerAsset. Display values such
 * as name, host and port, and a fallback user name, are read from the asset on each access. The
 * status kind drives the localized status text, a brush resource key and the IsConnected flag.
 * Each setter, like SetStatus, raises PropertyChanged only when the value actually changes, and
 * CloseSession releases the SSH session and jump connection held here.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using VirtualTerminal.Session;

namespace OpenNodeDesk.ViewModels;

public class SessionItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// New sessions start as Connecting until SetStatus moves them on.
    /// </summary>
    private SessionStatusKind _statusKind = SessionStatusKind.Connecting;

    private static LocalizationManager L10n => LocalizationManager.Instance;
    private bool _isFocused;
    private bool _isMaximized;
    private FrameworkElement? _viewElement;

    /// <summary>
    /// Per-instance identity, so two sessions on the same asset stay distinct.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public ServerAsset Asset { get; }

    public SessionItemViewModel(ServerAsset asset)
    {
        Asset = asset;
    }

    public string Name => Asset.Name;
    public string Protocol => Asset.Protocol;
    /// <summary>
    /// Example: host "srv" with port 22 gives "srv:22".
    /// </summary>
    public string HostPort => $"{Asset.Host}:{Asset.Port}";

    public string Username
    {
        get
        {
            if (!string.IsNullOrEmpty(Asset.Username))
                return Asset.Username;
            // When the asset has no user name, a default is chosen from the lowercased protocol
            // matched against the ProtocolKeys constants: the SSH key gives root, the VNC key
            // gives a dash, and any other protocol gives Administrator.
            return Protocol.ToLowerInvariant() switch
            {
                ProtocolKeys.Ssh => "root",
                ProtocolKeys.Vnc => "-",
                _ => "Administrator"
            };
        }
    }

    public SessionStatusKind StatusKind => _statusKind;

    public string Status
    {
        get
        {
            return _statusKind switch
            {
                SessionStatusKind.Connecting => L10n["Status_Connecting"],
                SessionStatusKind.Connected => L10n["Status_Connected"],
                SessionStatusKind.Disconnected => L10n["Status_Disconnected"],
                SessionStatusKind.Failed => L10n["Status_Failed"],
                _ => L10n["Status_Connecting"]
            };
        }
    }

    /// <summary>
    /// Resource key for the status colour; Connecting and any unlisted kind fall through to
    /// Warning.
    /// </summary>
    public string StatusColorBrushKey => _statusKind switch
    {
        SessionStatusKind.Connected => "Success",
        SessionStatusKind.Disconnected => "Danger",
        SessionStatusKind.Failed => "Danger",
        _ => "Warning"
    };

    public bool IsConnected => _statusKind == SessionStatusKind.Connected;

    public void SetStatus(SessionStatusKind kind)
    {
        // An unchanged kind returns early, so bindings get no redundant notifications.
        if (_statusKind == kind) return;
        _statusKind = kind;
        // All four dependent read-only properties are raised here because they are computed from
        // _statusKind and have no setters of their own.
        OnPropertyChanged(nameof(StatusKind));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusColorBrushKey));
        OnPropertyChanged(nameof(IsConnected));
    }

    public bool IsFocused
    {
        get => _isFocused;
        set
        {
            if (_isFocused != value)
            {
                _isFocused = value;
                OnPropertyChanged(nameof(IsFocused));
            }
        }
    }

    public bool IsMaximized
    {
        get => _isMaximized;
        set
        {
            if (_isMaximized != value)
            {
                _isMaximized = value;
                OnPropertyChanged(nameof(IsMaximized));
            }
        }
    }

    public FrameworkElement? ViewElement
    {
        get => _viewElement;
        set
        {
            if (!ReferenceEquals(_viewElement, value))
            {
                _viewElement = value;
                OnPropertyChanged(nameof(ViewElement));
            }
        }
    }

    public TerminalSession? SshSession { get; set; }
    public IDisposable? JumpConnection { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? prop = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }

    public void CloseSession()
    {
        // Each disposal has its own try, so a failure in the first still lets the second run. A
        // throwing Dispose leaves that property set, since the null assignment comes after it. In
        // every case the status then becomes Disconnected.
        try { SshSession?.Dispose(); SshSession = null; } catch { }
        try { JumpConnection?.Dispose(); JumpConnection = null; } catch { }
        SetStatus(SessionStatusKind.Disconnected);
    }
}
