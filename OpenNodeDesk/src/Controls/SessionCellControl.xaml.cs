/*
 * Code-behind for one session cell in a grid. It follows a SessionItemViewModel's PropertyChanged
 * and redraws the header from its state: name, host and port, protocol, a status dot, the focus
 * border and the maximize glyph. It also moves the view model's ViewElement into ContentHost. When
 * the session turns focused, it queues keyboard focus onto the TerminalControl found inside that
 * content. The subscription is tied to the cell's lifetime: DataContextChanged and Loaded
 * subscribe, and Unloaded unsubscribes. Mouse and button handlers do not act on the session
 * themselves; they raise Focused, MaximizedToggled and Closed for the owner to handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OpenNodeDesk.ViewModels;

namespace OpenNodeDesk.Controls;

public partial class SessionCellControl : UserControl
{
    /// <summary>
    /// Null means no subscription is held; Loaded relies on this to know it must resubscribe.
    /// </summary>
    private SessionItemViewModel? _viewModel;
    /// <summary>
    /// Holds the IsFocused value seen on the last redraw, so focus moves only on a false-to-true
    /// change and not on every property change.
    /// </summary>
    private bool _wasFocused;

    public event EventHandler? Focused;
    public event EventHandler? Closed;
    public event EventHandler? MaximizedToggled;

    public SessionCellControl()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // An element that is not visible cannot take keyboard focus, so focus is queued again when
        // a focused cell reappears.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && _viewModel?.IsFocused == true)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusTerminal);
            }
        };
        Unloaded += (_, _) =>
        {
            // Unsubscribing here stops a view model that outlives the cell from calling back into
            // it.
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= Vm_PropertyChanged;
                _viewModel = null;
            }
        };
        Loaded += (_, _) =>
        {
            // A cell loaded again with the same data context gets no DataContextChanged, so the
            // subscription that Unloaded dropped is restored here.
            if (_viewModel is null && DataContext is SessionItemViewModel vm)
            {
                _viewModel = vm;
                _viewModel.PropertyChanged += Vm_PropertyChanged;
                UpdateUI();
            }
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is SessionItemViewModel oldVm)
        {
            oldVm.PropertyChanged -= Vm_PropertyChanged;
        }

        if (e.NewValue is SessionItemViewModel vm)
        {
            _viewModel = vm;
            _viewModel.PropertyChanged += Vm_PropertyChanged;
            UpdateUI();
        }
    }

    /// <summary>
    /// Invoke runs UpdateUI on the UI thread and blocks the raising thread until it ends, so the
    /// view model may raise changes from any thread.
    /// </summary>
    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Dispatcher.Invoke(UpdateUI);
    }

    public const string ResTipMaximize = "Tip_MaximizeRestore";
    public const string ResTipClose = "Tip_CloseSession";

    /// <summary>
    /// Every property change redraws the whole header, whichever property changed.
    /// </summary>
    private void UpdateUI()
    {
        if (_viewModel is null) return;

        TxtAssetName.Text = _viewModel.Name;
        TxtHostPort.Text = $" ({_viewModel.HostPort})";
        TxtProtocol.Text = _viewModel.Protocol.ToUpper();

        // Connected shows green-style "Success"; Disconnected and Failed show "Danger"; any other
        // status shows "Warning".
        IndicatorStatus.Fill = _viewModel.StatusKind switch
        {
            SessionStatusKind.Connected => (Brush)FindResource("Success"),
            SessionStatusKind.Disconnected or SessionStatusKind.Failed => (Brush)FindResource("Danger"),
            _ => (Brush)FindResource("Warning")
        };

        if (_viewModel.IsFocused)
        {
            CellOuterBorder.BorderBrush = (Brush)FindResource("Primary");
            CellOuterBorder.BorderThickness = new Thickness(2);
        }
        else
        {
            CellOuterBorder.BorderBrush = (Brush)FindResource("BorderBrush");
            CellOuterBorder.BorderThickness = new Thickness(1);
        }

        // Example: IsFocused goes false to true, so shouldFocus is true. A later change with
        // IsFocused still true finds _wasFocused true, so shouldFocus is false.
        var shouldFocus = _viewModel.IsFocused && !_wasFocused;
        _wasFocused = _viewModel.IsFocused;

        BtnMaximizeRestore.Content = _viewModel.IsMaximized ? "🗗" : "🗖";

        // A WPF element can have only one parent, and adding it while another parent holds it
        // throws. So it is detached from a Panel, Decorator or ContentControl parent first.
        if (_viewModel.ViewElement is { } element && !ContentHost.Children.Contains(element))
        {
            if (element.Parent is Panel parentPanel)
            {
                parentPanel.Children.Remove(element);
            }
            else if (element.Parent is Decorator decorator && decorator.Child == element)
            {
                decorator.Child = null;
            }
            else if (element.Parent is ContentControl ctrl && ctrl.Content == element)
            {
                ctrl.Content = null;
            }

            // Clearing drops any element shown earlier, so the host holds exactly the current
            // session's view.
            ContentHost.Children.Clear();
            ContentHost.Children.Add(element);
        }

        if (shouldFocus)
        {
            // 必须异步 + Input 优先级：把焦点转到内嵌的 TerminalControl 上，
            // 否则它收不到键盘事件（表现为「打不了字」）。
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusTerminal);
        }
    }

    private void FocusTerminal()
    {
        // Returns null when the terminal is not yet in the visual tree; nothing is focused then.
        var term = FindTerminal(ContentHost);
        if (term is null || term.IsKeyboardFocused) return;
        term.Focus();
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first TerminalControl found,
    /// including the root itself.
    /// </summary>
    private static VirtualTerminal.TerminalControl? FindTerminal(DependencyObject root)
    {
        if (root is VirtualTerminal.TerminalControl tc) return tc;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindTerminal(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }

    private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Focused?.Invoke(this, EventArgs.Empty);
    }

    private void HeaderBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focused?.Invoke(this, EventArgs.Empty);
        // A double click also raises Focused on each click, then toggles maximize once on the
        // second.
        if (e.ClickCount == 2)
        {
            MaximizedToggled?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private void BtnMaximizeRestore_Click(object sender, RoutedEventArgs e)
    {
        MaximizedToggled?.Invoke(this, EventArgs.Empty);
        // Marking the Click handled stops it from bubbling to ancestor handlers.
        e.Handled = true;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Closed?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }
}
