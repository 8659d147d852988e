/*
 * Hosts a set of remote sessions as both a tab strip and a grid of cells, and builds a view for
 * each session by protocol: an embedded SSH terminal, or RDP and VNC panels that start an external
 * client. The shared _sessions collection feeds the tabs, and its order decides where each session
 * lands in the grid. _layoutMode and each session's IsMaximized flag decide how RebuildGridLayout
 * draws the grid. Nearly every state change (add, close, focus, maximize, layout button) ends in a
 * full RebuildGridLayout, which throws away and recreates all cells. Other actions, such as
 * fullscreen, opening settings or an asset, and connection failures, are passed to the host window
 * through events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using OpenNodeDesk.ViewModels;

namespace OpenNodeDesk.Controls;

public partial class SessionWorkspaceControl : UserControl
{
    /// <summary>
    /// Fetches the shared localization instance on each access; every visible string in this
    /// control is looked up through it by key.
    /// </summary>
    private static LocalizationManager L10n => LocalizationManager.Instance;

    // Session-layout UI string keys.
    public const string ResLayoutLabel = "Layout_Label";
    public const string ResLayoutSingle = "Layout_Single";
    /// <summary>
    /// SetFullscreenState switches the fullscreen button between the Fullscreen and ExitFullscreen
    /// keys by resource reference, so these values must match real resource keys.
    /// </summary>
    public const string ResLayout1x2 = "Layout_1x2";
    public const string ResLayout2x1 = "Layout_2x1";
    public const string ResLayout2x2 = "Layout_2x2";
    public const string ResLayout2x3 = "Layout_2x3";
    public const string ResLayout3x3 = "Layout_3x3";
    public const string ResLayoutFit = "Layout_Fit";
    public const string ResLayoutFullscreen = "Layout_Fullscreen";
    public const string ResLayoutExitFullscreen = "Layout_ExitFullscreen";
    public const string ResLayoutConfig = "Layout_Config";
    public const string ResLayoutDisconnect = "Layout_Disconnect";
    public const string ResLayoutCloseAll = "Layout_CloseAll";
    public const string ResLayoutOpen = "Layout_Open";

    /// <summary>
    /// Single source of truth for open sessions: ItemsTabs binds to it directly, and
    /// RebuildGridLayout places sessions in cells by their index in it.
    /// </summary>
    private readonly ObservableCollection<SessionItemViewModel> _sessions = new();
    /// <summary>
    /// Starts in Single, so the constructor's first rebuild shows one empty guide cell.
    /// </summary>
    private SessionLayoutMode _layoutMode = SessionLayoutMode.Single;
    /// <summary>
    /// Can be null when no session is open; CloseSession falls back to the last remaining session
    /// when the active one is closed.
    /// </summary>
    private SessionItemViewModel? _activeSession;

    public ObservableCollection<SessionItemViewModel> Sessions => _sessions;

    /// <summary>
    /// Raised on every SetActiveSession call, even when the same session is set again, and with
    /// null when all sessions are closed with the close-all button.
    /// </summary>
    public event Action<SessionItemViewModel?>? ActiveSessionChanged;
    public event Action? RequestOpenSettingsDrawer;
    public event Action? RequestFullscreenToggle;
    public event Action? RequestOpenAsset; // fired when the toolbar's open-asset button is clicked
    /// <summary>
    /// Carries the failed session and the error text from the SSH terminal host; other protocols
    /// report launch errors in a message box instead.
    /// </summary>
    public event Action<SessionItemViewModel, string>? SessionConnectFailed;

    // Used when opening VNC sessions.
    public string VncViewerPath { get; set; }
    /// <summary>
    /// When empty or whitespace, VNC launch uses the default argument template for the resolved
    /// viewer's family.
    /// </summary>
    public string VncArgumentTemplate { get; set; }

    public SessionWorkspaceControl()
    {
        InitializeComponent();
        // Binding the tabs to the live collection means adding or removing sessions updates the
        // tab strip without any further code.
        ItemsTabs.ItemsSource = _sessions;
        RebuildGridLayout();
    }

    public void AddSession(ServerAsset asset, string? password = null, string? privateKeyPath = null, string? privateKeyPassphrase = null, ServerAsset? jumpAsset = null, string? jumpPassword = null, ConnectionTemplate? template = null)
    {
        // If session already exists, close it before opening a new one
        var existing = _sessions.FirstOrDefault(s => s.Asset.Id == asset.Id);
        if (existing != null)
        {
            CloseSession(existing);
        }

        var vm = new SessionItemViewModel(asset);

        // Protocol match ignores case; SSH and VNC get their own views, and any other protocol
        // value falls through to the RDP panel.
        if (asset.Protocol.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase))
        {
            vm.ViewElement = CreateSshTerminalView(vm, password, privateKeyPath, privateKeyPassphrase, jumpAsset, jumpPassword);
        }
        else if (asset.Protocol.Equals(ProtocolKeys.Vnc, StringComparison.OrdinalIgnoreCase))
        {
            vm.ViewElement = CreateVncPlaceholderView(vm, password);
        }
        else
        {
            vm.ViewElement = CreateRdpPlaceholderView(vm, password, template);
        }

        _sessions.Add(vm);
        // SetActiveSession only rebuilds in Single mode, so the explicit rebuild below is what
        // places the new session in grid modes.
        SetActiveSession(vm);
        RebuildGridLayout();
    }

    private FrameworkElement CreateSshTerminalView(SessionItemViewModel vm, string? password, string? privateKeyPath, string? privateKeyPassphrase, ServerAsset? jumpAsset = null, string? jumpPassword = null)
    {
        var terminalHost = new SshTerminalHost(vm.Asset, password, privateKeyPath, privateKeyPassphrase, jumpAsset, jumpPassword);

        // Hook up events for status updates
        terminalHost.Connecting += () => vm.SetStatus(SessionStatusKind.Connecting);
        // Stores the live SSH session and optional jump connection on the view-model before
        // marking it Connected, so anything reacting to the status finds them set.
        terminalHost.Connected += (session, jump) =>
        {
            vm.SshSession = session;
            vm.JumpConnection = jump;
            vm.SetStatus(SessionStatusKind.Connected);
        };
        terminalHost.Disconnected += () => vm.SetStatus(SessionStatusKind.Disconnected);
        // A failure both marks the session Failed and bubbles the error text out through
        // SessionConnectFailed.
        terminalHost.ConnectFailed += error =>
        {
            vm.SetStatus(SessionStatusKind.Failed);
            SessionConnectFailed?.Invoke(vm, error);
        };

        return terminalHost;
    }

    private FrameworkElement CreateRdpPlaceholderView(SessionItemViewModel vm, string? password, ConnectionTemplate? template = null)
    {
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(20)
        };
        stack.Children.Add(new TextBlock
        {
            Text = L10n["Layout_RdpTitle"],
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });
        stack.Children.Add(new TextBlock
        {
            Text = L10n.Format("Layout_RdpTarget", vm.Asset.Host, vm.Asset.Port, vm.Username),
            Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A0A0A0")!),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 15)
        });
        var launchBtn = new Button
        {
            Content = L10n["Layout_LaunchMstsc"],
            Style = (Style)FindResource("PrimaryButtonStyle"),
            Padding = new Thickness(12, 6, 12, 6)
        };

        // Shared by the auto-launch on first load and the button, so the user can start the RDP
        // client again after closing it or after a failure.
        void Launch()
        {
            try
            {
                // The out value from the launcher is discarded; success is judged only by the call
                // not throwing.
                RdpLauncher.Launch(vm.Asset, out _, template, password);
                vm.SetStatus(SessionStatusKind.Connected);
            }
            catch (Exception ex)
            {
                MessageBox.Show(L10n.Format("Msg_RdpLaunchFailed", ex.Message), L10n["Msg_ErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
                vm.SetStatus(SessionStatusKind.Failed);
            }
        }

        launchBtn.Click += (s, e) => Launch();
        stack.Children.Add(launchBtn);

        // The RDP panel is marked Connected as soon as it is built, before any launch; a later
        // launch failure changes it to Failed.
        vm.SetStatus(SessionStatusKind.Connected);

        var border = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#252526")!),
            Child = stack
        };

        // One-shot auto-open on first show (defensive: ignore repeat Loaded after visibility toggles).
        var launchStarted = false;
        // Loaded can fire again when the element is re-parented or shown again (each grid rebuild
        // creates new cells), so the captured flag limits the automatic launch to the first load.
        border.Loaded += (_, _) =>
        {
            if (launchStarted) return;
            launchStarted = true;
            Launch();
        };
        return border;
    }

    private FrameworkElement CreateVncPlaceholderView(SessionItemViewModel vm, string? password)
    {
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(20)
        };
        stack.Children.Add(new TextBlock
        {
            Text = L10n["Layout_VncTitle"],
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var targetInfo = new TextBlock
        {
            Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A0A0A0")!),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 15)
        };
        stack.Children.Add(targetInfo);

        // The viewer is resolved once here only to fill in the info text; Launch resolves it
        // again, so a viewer installed or configured after this panel was built is found when the
        // button is clicked.
        var viewerInfo = VncLauncher.ResolveViewer(VncViewerPath);
        targetInfo.Text = viewerInfo == null
            ? L10n["Layout_VncViewerMissing"]
            : L10n.Format("Layout_VncTarget", vm.Asset.Host, vm.Asset.Port, viewerInfo.DisplayName);

        var launchBtn = new Button
        {
            Content = L10n["Layout_LaunchVnc"],
            Style = (Style)FindResource("PrimaryButtonStyle"),
            Padding = new Thickness(12, 6, 12, 6)
        };

        void Launch()
        {
            var viewer = VncLauncher.ResolveViewer(VncViewerPath);
            // A missing viewer fails the session without trying to launch.
            if (viewer == null)
            {
                MessageBox.Show(L10n["Msg_VncViewerMissing"], L10n["Msg_ErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
                vm.SetStatus(SessionStatusKind.Failed);
                return;
            }

            try
            {
                // A blank VncArgumentTemplate uses the viewer family's default template; otherwise
                // the user's template is rendered with the asset and password.
                var template = string.IsNullOrWhiteSpace(VncArgumentTemplate)
                    ? VncLauncher.DefaultArgumentTemplate(viewer.Family)
                    : VncArgumentTemplate;
                var args = VncLauncher.RenderArguments(template, vm.Asset, password);
                VncLauncher.Launch(viewer.ExecutablePath, args);
                vm.SetStatus(SessionStatusKind.Connected);
            }
            catch (Exception ex)
            {
                MessageBox.Show(L10n.Format("Msg_VncLaunchFailed", ex.Message), L10n["Msg_ErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
                vm.SetStatus(SessionStatusKind.Failed);
            }
        }

        launchBtn.Click += (s, e) => Launch();
        stack.Children.Add(launchBtn);

        var border = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#252526")!),
            Child = stack
        };

        // Same one-shot guard as the RDP panel. Unlike RDP, no status is set here before the first
        // launch.
        var vncLaunchStarted = false;
        border.Loaded += (_, _) =>
        {
            if (vncLaunchStarted) return;
            vncLaunchStarted = true;
            Launch();
        };
        return border;
    }

    public void SetActiveSession(SessionItemViewModel? session)
    {
        // Compared before assigning, so the rebuild below happens only when the active session
        // really changes.
        var effectiveChange = _activeSession != session;
        _activeSession = session;

        foreach (var s in _sessions)
        {
            // Exactly one session, or none when session is null, ends up with IsFocused set.
            s.IsFocused = s == session;
        }

        ActiveSessionChanged?.Invoke(session);
        
        // Single layout shows only the active session: rebuild when it changes.
        if (effectiveChange && _layoutMode == SessionLayoutMode.Single)
        {
            RebuildGridLayout();
        }
    }

    private void RebuildGridLayout()
    {
        // Every rebuild starts from an empty grid: all previous cells and row and column
        // definitions are dropped and recreated.
        GridMultiContainer.Children.Clear();
        GridMultiContainer.RowDefinitions.Clear();
        GridMultiContainer.ColumnDefinitions.Clear();

        // Example: Grid2x3 gives 2 rows and 3 columns, so capacity is 6; Single and any unlisted
        // mode give 1×1.
        var (rows, cols) = _layoutMode switch
        {
            SessionLayoutMode.Split1x2 => (1, 2),
            SessionLayoutMode.Split2x1 => (2, 1),
            SessionLayoutMode.Grid2x2 => (2, 2),
            SessionLayoutMode.Grid2x3 => (2, 3),
            SessionLayoutMode.Grid3x3 => (3, 3),
            _ => (1, 1)
        };

        int capacity = rows * cols;

        for (int r = 0; r < rows; r++)
        {
            GridMultiContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }
        for (int c = 0; c < cols; c++)
        {
            GridMultiContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Walks cells in row-major order: with 3 columns, index 4 goes to row 4/3 = 1, column 4%3
        // = 1. Sessions with an index at or beyond capacity get no cell and stay reachable only
        // from the tabs.
        for (int i = 0; i < capacity; i++)
        {
            int row = i / cols;
            int col = i % cols;

            FrameworkElement cell;
            if (i < _sessions.Count)
            {
                var sessionVm = _sessions[i];

                // Maximized override: in grid mode a maximized cell takes the whole container as 1×1.
                if (sessionVm.IsMaximized && _layoutMode != SessionLayoutMode.Single)
                {
                    // Cells already placed for earlier sessions are removed, so only this one shows.
                    GridMultiContainer.Children.Clear();
                    GridMultiContainer.RowDefinitions.Clear();
                    GridMultiContainer.ColumnDefinitions.Clear();
                    GridMultiContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    GridMultiContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    cell = CreateSessionCell(sessionVm);
                    Grid.SetRow(cell, 0);
                    Grid.SetColumn(cell, 0);
                    GridMultiContainer.Children.Add(cell);
                    return;
                }

                if (_layoutMode == SessionLayoutMode.Single)
                {
                    // Single mode ignores the loop index and shows the active session, or the
                    // first one if none is active, then returns after one cell. With no sessions
                    // it falls to the empty guide instead.
                    cell = CreateSessionCell(_activeSession ?? _sessions[0]);
                    Grid.SetRow(cell, 0);
                    Grid.SetColumn(cell, 0);
                    GridMultiContainer.Children.Add(cell);
                    return;
                }

                cell = CreateSessionCell(sessionVm);
            }
            else
            {
                // Unused slots get a guide cell, so an empty grid still shows its full shape.
                cell = CreateEmptyCellGuide();
            }

            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            GridMultiContainer.Children.Add(cell);
        }
    }

    /// <summary>
    /// Build a SessionCellControl bound to <paramref name="sourceVm"/>.
    /// </summary>
    private SessionCellControl CreateSessionCell(SessionItemViewModel sourceVm)
    {
        // Each rebuild makes a new cell bound to the same view-model; the handlers route focus,
        // close and maximize back to this control, which then rebuilds again.
        var cell = new SessionCellControl { DataContext = sourceVm };
        cell.Focused += (_, _) => SetActiveSession(sourceVm);
        cell.Closed += (_, _) => CloseSession(sourceVm);
        cell.MaximizedToggled += (_, _) => ToggleMaximize(sourceVm);
        return cell;
    }

    private FrameworkElement CreateEmptyCellGuide()
    {
        var border = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("SurfaceBackground"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(6),
            Cursor = Cursors.Hand
        };

        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stack.Children.Add(new TextBlock
        {
            Text = L10n["Layout_EmptyCell"],
            Foreground = (System.Windows.Media.Brush)FindResource("MutedForeground"),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        border.Child = stack;
        // Clicking an empty slot only shows a hint; it does not open anything.
        border.MouseLeftButtonUp += (s, e) =>
        {
            MessageBox.Show(L10n["Layout_AddSessionHint"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
        };
        return border;
    }

    private void ToggleMaximize(SessionItemViewModel vm)
    {
        // When we become unmaximized, restore to a grid layout (do not clear back to 1 pane by default)
        vm.IsMaximized = !vm.IsMaximized;
        // Un-maximizing while in Single mode switches to a 2×2 grid instead of staying on one
        // pane.
        if (!vm.IsMaximized && _layoutMode == SessionLayoutMode.Single)
        {
            _layoutMode = SessionLayoutMode.Grid2x2;
        }
        RebuildGridLayout();
    }

    public void CloseSession(SessionItemViewModel vm)
    {
        // The view-model is closed before it leaves the collection, then the tabs update through
        // the binding.
        vm.CloseSession();
        _sessions.Remove(vm);

        if (_activeSession == vm)
        {
            // Picks the newest remaining session. Because _activeSession is already assigned,
            // SetActiveSession sees no change and does not rebuild; the rebuild below covers it.
            // If nothing remains, the field becomes null without raising ActiveSessionChanged.
            _activeSession = _sessions.LastOrDefault();
            if (_activeSession != null)
            {
                SetActiveSession(_activeSession);
            }
        }

        RebuildGridLayout();
    }

    private void TabItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Tab headers carry their session in DataContext, while close buttons carry it in Tag.
        if (sender is Border border && border.DataContext is SessionItemViewModel vm)
        {
            SetActiveSession(vm);
        }
    }

    private void TabClose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SessionItemViewModel vm)
        {
            CloseSession(vm);
            // Marking the Click handled keeps it from bubbling on to ancestor handlers after the
            // session is already closed.
            e.Handled = true;
        }
    }

    private void BtnCloseAll_Click(object sender, RoutedEventArgs e)
    {
        // Calls each view-model's own CloseSession rather than this control's, so there is no
        // rebuild per session; the collection is cleared once and the grid rebuilt once.
        foreach (var s in _sessions.ToList())
        {
            s.CloseSession();
        }
        _sessions.Clear();
        // No session remains, so none stays active and a later disconnect finds nothing to close.
        _activeSession = null;
        ActiveSessionChanged?.Invoke(null);
        RebuildGridLayout();
    }

    private void BtnLayoutSingle_Click(object sender, RoutedEventArgs e)
    {
        // Every layout button clears all maximize flags first; otherwise a leftover maximized
        // session would take over the newly chosen grid.
        foreach (var s in _sessions) s.IsMaximized = false;
        _layoutMode = SessionLayoutMode.Single;
        RebuildGridLayout();
    }

    private void BtnLayout1x2_Click(object sender, RoutedEventArgs e)
    {
        foreach (var s in _sessions) s.IsMaximized = false;
        _layoutMode = SessionLayoutMode.Split1x2;
        RebuildGridLayout();
    }

    private void BtnLayout2x1_Click(object sender, RoutedEventArgs e)
    {
        foreach (var s in _sessions) s.IsMaximized = false;
        _layoutMode = SessionLayoutMode.Split2x1;
        RebuildGridLayout();
    }

    private void BtnLayout2x2_Click(object sender, RoutedEventArgs e)
    {
        foreach (var s in _sessions) s.IsMaximized = false;
        _layoutMode = SessionLayoutMode.Grid2x2;
        RebuildGridLayout();
    }

    private void BtnLayout2x3_Click(object sender, RoutedEventArgs e)
    {
        foreach (var s in _sessions) s.IsMaximized = false;
        _layoutMode = SessionLayoutMode.Grid2x3;
        RebuildGridLayout();
    }

    private void BtnLayout3x3_Click(object sender, RoutedEventArgs e)
    {
        foreach (var s in _sessions) s.IsMaximized = false;
        _layoutMode = SessionLayoutMode.Grid3x3;
        RebuildGridLayout();
    }

    private void BtnFitWindow_Click(object sender, RoutedEventArgs e)
    {
        // Only shows a message; it changes no layout or size.
        MessageBox.Show(L10n["Msg_FitWindowDone"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
    {
        // This control does not change window state itself; the host handles the toggle and should
        // call SetFullscreenState to update the label.
        RequestFullscreenToggle?.Invoke();
    }

    public void SetFullscreenState(bool isFullscreen)
    {
        // Keep the DynamicResource binding (so the label updates on language switch) while
        // toggling between the Fullscreen and ExitFullscreen keys.
        BtnFullscreen.SetResourceReference(ContentProperty, isFullscreen ? ResLayoutExitFullscreen : ResLayoutFullscreen);
    }

    private void BtnSettingsDrawer_Click(object sender, RoutedEventArgs e)
    {
        RequestOpenSettingsDrawer?.Invoke();
    }

    private void BtnOpenAsset_Click(object sender, RoutedEventArgs e)
    {
        RequestOpenAsset?.Invoke();
    }

    private void BtnDisconnectActive_Click(object sender, RoutedEventArgs e)
    {
        // Closes the active session the same way as its tab's close button; with none active it
        // shows a hint instead.
        if (_activeSession != null)
        {
            CloseSession(_activeSession);
        }
        else
        {
            MessageBox.Show(L10n["Layout_NoActiveSession"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
