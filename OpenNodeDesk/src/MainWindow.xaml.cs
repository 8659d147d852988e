/*
 * Code-behind for the main window of a remote-connection manager: it keeps each stored server
 * asset as a view model in _allAssets, derives the visible subset _viewAssets from the navigation
 * mode, group filter and search keyword, and routes connect requests to SSH, VNC or RDP sessions.
 * Changes go through AssetStore as load, copy with a record `with` expression, then save, so each
 * write keeps the stored fields it does not touch. Layout preferences (column order, visibility,
 * width, font size, left-nav state) are restored from the store at start and written back after
 * user changes, with suppress flags so programmatic updates do not echo back as saves. An optional
 * passphrase lock, driven by a five-second idle timer and the system last-input tick, blurs the
 * window behind an overlay, counts failed password and recovery-code attempts, and can offer to
 * delete the store file once both are used up.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenNodeDesk.Controls;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;
using OpenNodeDesk.ViewModels;

namespace OpenNodeDesk
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read with Load at the start of each operation and written back with Save; the shown code
        /// keeps no copy of the whole store data between calls, so each handler works from what is
        /// on disk at that moment.
        /// </summary>
        private readonly AssetStore _assetStore;
        /// <summary>
        /// Runs batch probes on demand (RunBatchProbeAsync) and periodic probes started from the
        /// interval box; periodic results come back through ProbeCompleted into OnProbeCompleted.
        /// </summary>
        private readonly ReachabilityProbe _probe;
        /// <summary>
        /// Current left-nav page. ApplyFilter uses it to pick the subset, ordering and status text;
        /// UpdateNavSelection highlights the matching button. Starts as the first enum member,
        /// Assets.
        /// </summary>
        private NavMode _navMode;
        /// <summary>
        /// True when the asset area shows cards instead of the table; navigation back to any asset
        /// page passes it to ShowAssetsArea so the last chosen view is kept.
        /// </summary>
        private bool _isGridView;
        private bool _rememberPassword;
        private bool _isWorkspaceFullscreen;
        /// <summary>
        /// Snapshot taken on entering workspace fullscreen; on leaving, the details panel is
        /// reopened only if it was open before.
        /// </summary>
        private bool _detailsWasVisibleBeforeFullscreen;
        /// <summary>
        /// Window state captured before fullscreen; leaving restores Maximized or otherwise Normal,
        /// so a Minimized snapshot comes back as Normal.
        /// </summary>
        private WindowState _windowStateBeforeFullscreen;
        /// <summary>
        /// Mirrors the stored IsLeftNavCollapsed flag; ApplyLeftNavState sets it and the language
        /// handler reads it for the toggle tooltip.
        /// </summary>
        private bool _leftNavCollapsed;
        /// <summary>
        /// Column widths in device-independent pixels for the left navigation in its expanded and
        /// icon-only states.
        /// </summary>
        private const double LeftNavExpandedWidth = 220;
        private const double LeftNavCollapsedWidth = 56;
        /// <summary>
        /// While true, OnAssetSelectionChanged and ChkSelectAllHeader_Click return early, so bulk
        /// selection resets and programmatic header-checkbox updates do not trigger a recount per
        /// row or flip every row's selection.
        /// </summary>
        private bool _suppressSelectAllSync;
        /// <summary>
        /// Set once the user toggles the matching redirect checkbox. Until then ConnectServer
        /// passes null for that option, leaving the choice to the asset's own value, then its
        /// template, then a built-in default.
        /// </summary>
        private bool _driveToolbarTouched;
        private bool _audioToolbarTouched;
        private bool _clipboardToolbarTouched;
        /// <summary>
        /// Hint flags: armed when the clipboard box is checked, shown at most once per window
        /// instance on the next successful RDP connect, replacing the normal status text.
        /// </summary>
        private bool _clipboardHintShown;
        private bool _clipboardHintArmed;
        /// <summary>
        /// Shared limit for password and recovery-code attempts. With 5, the fifth wrong password
        /// disables the unlock box and button; the fifth wrong recovery code disables the Forgot
        /// button.
        /// </summary>
        private const int MaxUnlockAttempts = 5;
        /// <summary>
        /// Per-lock-episode counters: EnterLock and ExitLock both reset them to zero and they are
        /// not persisted, so restarting the window begins with a fresh count.
        /// </summary>
        private int _unlockFailures;
        private int _recoveryFailures;
        /// <summary>
        /// True while the lock overlay is up; EnterLock returns early when set, and TryUnlock and
        /// TryResetPassphrase do nothing unless it is set.
        /// </summary>
        private bool _isLocked;
        private bool _protectionEnabled;
        /// <summary>
        /// Created on first use by StartProtectionIdleTimer and only stopped (not discarded) when
        /// protection is turned off.
        /// </summary>
        private DispatcherTimer? _protectionIdleTimer;

        /// <summary>
        /// Every asset known to the window; edits replace the Model on these view models and
        /// SaveAssetsToStore serialises the models from this collection.
        /// </summary>
        private readonly ObservableCollection<ServerAssetViewModel> _allAssets = new();
        /// <summary>
        /// Filtered subset bound to the table and, in card mode, to the card list; rebuilt by
        /// ApplyFilter and by the expiry banner. Batch actions and select-all operate on this set
        /// only.
        /// </summary>
        private readonly ObservableCollection<ServerAssetViewModel> _viewAssets = new();
        /// <summary>
        /// Empty means no group filter; otherwise ApplyFilter keeps only assets whose Group equals
        /// it ignoring case. An empty string also marks the "Total" badge and nav item as active.
        /// </summary>
        private string _activeGroupFilter = "";
        private string _searchKeyword = "";
        /// <summary>
        /// Protocol of the asset shown in the inspector; decides which size boxes are visible and
        /// therefore which fields BtnSaveSettings writes. An asset with a blank protocol is treated
        /// as RDP.
        /// </summary>
        private string _inspectorProtocol = ProtocolKeys.Rdp;
        private string _assetApiUrl = "";
        private string _vncViewerPath = "";
        private string _vncArgumentTemplate = "";
        /// <summary>
        /// Default idle timeout in minutes until LoadAssetsFromStore replaces it with the stored
        /// value.
        /// </summary>
        private int _protectionIdleMinutes = 10;
        /// <summary>
        /// Ids of assets that have already been offered a credential re-entry dialog after an SSH
        /// auth failure; the shown code only adds to it, so each asset is prompted once for the
        /// window's lifetime.
        /// </summary>
        private readonly HashSet<Guid> _authRetryPrompted = new();
        /// <summary>
        /// Debounce timer for column width drags: each width change restarts it, so the store is
        /// written once, 600 ms after the last change, instead of on every pixel of a drag.
        /// </summary>
        private readonly DispatcherTimer _columnWidthSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };

        /// <summary>
        /// Left-nav pages. Assets, Favorites, Recent and Groups show the filtered asset area;
        /// Sessions, Templates, Help and Settings swap in their own views.
        /// </summary>
        private enum NavMode
        {
            Assets,
            Sessions,
            Favorites,
            Recent,
            Groups,
            Templates,
            Help,
            Settings
        }

        /// <summary>
        /// Shorthand for the shared localization instance; indexer lookups and Format calls read
        /// the current language at call time, so text set earlier is not updated until it is
        /// rebuilt.
        /// </summary>
        private static LocalizationManager L10n => LocalizationManager.Instance;

        // Localized string resource keys (centralized to avoid typos and ease translation tracking).
        // Naming: ResXxx — `Res` marks localized resources, `Xxx` is the semantic key (not the display text).
        public const string ResNavAssets = "Nav_Assets";
        public const string ResNavSessions = "Nav_Sessions";
        public const string ResNavFavorites = "Nav_Favorites";
        public const string ResNavRecent = "Nav_Recent";
        public const string ResNavGroups = "Nav_Groups";
        public const string ResNavHelp = "Nav_Help";
        public const string ResNavTemplates = "Nav_Templates";
        public const string ResNavSettings = "Nav_Settings";
        public const string ResNavFeedback = "Nav_Feedback";
        public const string ResBtnToggleLeftNav = "Btn_ToggleLeftNav";
        public const string ResBtnToggleLeftNavExpand = "Btn_ToggleLeftNavExpand";
        public const string ResBtnSearch = "Btn_Search";
        public const string ResBtnAddServer = "Btn_AddServer";
        public const string ResBtnImport = "Btn_Import";
        public const string ResBtnExportSelected = "Btn_ExportSelected";
        public const string ResBtnInvertSelect = "Btn_InvertSelect";
        public const string ResBtnDelete = "Btn_Delete";
        public const string ResBtnBatchTemplate = "Btn_BatchTemplate";
        public const string ResBtnOpen = "Btn_Open";
        public const string ResBtnShowAll = "Btn_ShowAll";
        public const string ResBtnSyncCloud = "Btn_SyncCloud";
        public const string ResBtnSaveSettings = "Btn_SaveSettings";
        public const string ResBtnProbe = "Btn_Probe";
        public const string ResAppTitle = "App_Title";
        public const string ResThemeToggle = "Theme_Toggle";
        public const string ResLangToggle = "Lang_Toggle";
        public const string ResBtnViewTable = "Btn_ViewTable";
        public const string ResBtnViewGrid = "Btn_ViewGrid";
        public const string ResBtnEdit = "Btn_Edit";
        public const string ResBtnRemove = "Btn_Remove";
        public const string ResBtnQuickConnect = "Btn_QuickConnect";
        public const string ResBtnExpiryBanner = "Btn_ExpiryBanner";
        public const string ResBtnBatchProbe = "Btn_BatchProbe";
        public const string ResBtnAssetDetails = "Btn_AssetDetails";
        public const string ResTipFavorite = "Tip_Favorite";
        public const string ResSettingWindowMode = "Setting_WindowMode";
        public const string ResSettingModeNormal = "Setting_ModeNormal";
        public const string ResSettingModeFullscreen = "Setting_ModeFullscreen";
        public const string ResSettingModeSmall = "Setting_ModeSmall";
        public const string ResSettingModeTab = "Setting_ModeTab";
        public const string ResSettingDeviceControl = "Setting_DeviceControl";
        public const string ResSettingDriveMap = "Setting_DriveMap";
        public const string ResSettingAudio = "Setting_Audio";
        public const string ResSettingClipboard = "Setting_Clipboard";
        public const string ResSettingColorDepth = "Setting_ColorDepth";
        public const string ResTipDeviceRedirect = "Tip_DeviceRedirect";
        public const string ResSettingBit8 = "Setting_Bit8";
        public const string ResSettingBit15 = "Setting_Bit15";
        public const string ResSettingBit16 = "Setting_Bit16";
        public const string ResSettingBit24 = "Setting_Bit24";
        public const string ResSettingBit32 = "Setting_Bit32";
        public const string ResCardOwner = "Card_Owner";
        public const string ResCardExpires = "Card_Expires";
        public const string ResPanelDetails = "Panel_Details";
        public const string ResPanelCollapse = "Panel_Collapse";
        public const string ResPanelExpand = "Panel_Expand";
        public const string ResPanelOverview = "Panel_Overview";
        public const string ResInspExpiryWarn = "Insp_ExpiryWarn";
        public const string ResInspLastProbe = "Insp_LastProbe";
        public const string ResInspPlaceholder = "Insp_Placeholder";
        public const string ResDiagTitle = "Diag_Title";
        public const string ResDiagReason = "Diag_Reason";
        public const string ResDiagAdvice = "Diag_Advice";
        public const string ResDiagAdviceDetail = "Diag_AdviceDetail";
        public const string ResDiagRetry = "Diag_Retry";
        public const string ResSettingResolution = "Setting_Resolution";
        public const string ResBtnScreen14 = "Btn_Screen14";
        public const string ResBtnScreen16 = "Btn_Screen16";
        public const string ResBtnScreen19 = "Btn_Screen19";
        public const string ResBtnSplitH = "Btn_SplitH";
        public const string ResBtnSplitV = "Btn_SplitV";
        public const string ResBtnResetResolution = "Btn_ResetResolution";
        public const string ResSettingSshWindowSize = "Setting_SshWindowSize";
        public const string ResSettingProbeInterval = "Setting_ProbeInterval";
        public const string ResSettingRememberPassword = "Setting_RememberPassword";
        public const string ResSettingRememberPasswordHint = "Setting_RememberPasswordHint";
        public const string ResStatusReady = "Status_Ready";
        public const string ResBtnColumnSettings = "Btn_ColumnSettings";
        public const string ResColSettingsTitle = "ColSettings_Title";
        public const string ResColSettingsHint = "ColSettings_Hint";
        public const string ResColSettingsFontSize = "ColSettings_FontSize";
        public const string ResColSettingsMoveUp = "ColSettings_MoveUp";
        public const string ResColSettingsMoveDown = "ColSettings_MoveDown";
        public const string ResFontSizeTiny = "FontSize_Tiny";
        public const string ResFontSizeSmall = "FontSize_Small";
        public const string ResFontSizeNormal = "FontSize_Normal";
        public const string ResFontSizeLarge = "FontSize_Large";
        public const string ResFontSizeXLarge = "FontSize_XLarge";
        public const string ResLockTitle = "Lock_Title";
        public const string ResLockSubtitle = "Lock_Subtitle";
        public const string ResLockUnlock = "Lock_BtnUnlock";
        public const string ResLockDestroy = "Lock_BtnDestroy";
        public const string ResLockDestroyMessage = "Lock_DestroyMessage";
        public const string ResLockWipeNotAllowed = "Lock_WipeNotAllowed";
        public const string ResLockForgot = "Lock_BtnForgot";
        public const string ResLockRecoveryDesc = "Lock_RecoveryDesc";
        public const string ResLockRecoveryCode = "Lock_RecoveryCodeLabel";
        public const string ResLockRecoveryNew = "Lock_RecoveryNewLabel";
        public const string ResLockRecoveryConfirm = "Lock_RecoveryConfirmLabel";
        public const string ResLockBtnReset = "Lock_BtnReset";
        public const string ResLockBtnBack = "Lock_BtnBack";

        /// <summary>
        /// Ordered list of all DataGrid columns that can be shown/hidden or reordered.
        /// Key names match <see cref="AssetStoreData.AssetListColumnOrder"/> etc.
        /// </summary>
        private static readonly string[] AssetListColumnKeys =
            { "Favorite", "Select", "Group", "Owner", "Name", "IpPort", "Username", "Status", "ExpiresOn", "Note1", "Note2", "Note3", "Note4", "Template", "Protocol", "Action" };

        /// <summary>Columns the user must not hide (otherwise the list loses its essential info).</summary>
        private static readonly string[] AssetListRequiredColumns = { "Name", "Action" };
        /// <summary>
        /// Raised while column settings or the font combo are filled in from code, so their change
        /// handlers do not write partial state back to the store.
        /// </summary>
        private bool _suppressColumnSettingsEvents;

        /// <summary>
        /// Raised while LoadAssetsFromStore sets the Remember Password checkbox, so
        /// ChkRememberPassword_Changed does not clear saved passwords or rewrite the store during
        /// load.
        /// </summary>
        private bool _suppressRememberToggle;

        /// <summary>SSH assets open as independent windows instead of split tabs. Persisted in the store.</summary>
        private bool _sshStandaloneWindow;

        /// <summary>
        /// Wires child-view events, creates services, restores stored state and locks immediately
        /// when protection is on. The order matters: the store must exist before
        /// LoadAssetsFromStore and the preference methods read it.
        /// </summary>
        public MainWindow()
        {
            // Runs before _assetStore and _probe are assigned, so any handler raised while XAML
            // initialises (such as the probe interval TextChanged) can see those fields as null.
            InitializeComponent();

            // Closing the template page behaves like clicking Assets: mode reset, group filter
            // cleared, asset area shown.
            TemplateManagement.CloseRequested += () => NavBtnAssets_Click(this, new RoutedEventArgs());
            // Template edits can rename or remove templates, so assets are reloaded to refresh
            // TemplateName before refiltering.
            TemplateManagement.DataChanged += () => { LoadAssetsFromStore(); ApplyFilter(); };

            // 设备重定向工具条：用户手动切换后，连接时才采用这些勾选值
            ChkDriveMap.Checked += RedirectToolbar_Changed;
            ChkDriveMap.Unchecked += RedirectToolbar_Changed;
            ChkAudio.Checked += RedirectToolbar_Changed;
            ChkAudio.Unchecked += RedirectToolbar_Changed;
            ChkClipboard.Checked += RedirectToolbar_Changed;
            ChkClipboard.Unchecked += RedirectToolbar_Changed;
            // 剪贴板复选框专用处理器：勾选后启用剪贴板安全提示
            ChkClipboard.Checked += (s, e) => { _clipboardHintArmed = true; };

            // Services are created after InitializeComponent; the idle and probe handlers depend
            // on them being set.
            _assetStore = new AssetStore();
            _probe = new ReachabilityProbe();
            // Subscribed before any periodic probe can be started from the interval box, so no
            // result is missed.
            _probe.ProbeCompleted += OnProbeCompleted;

            // The table stays bound to the filtered collection; card binding is set only when the
            // card view is shown.
            GridAssets.ItemsSource = _viewAssets;
            ItemsCardsGrid.ItemsSource = null;

            // Hooked before ApplyAssetListPreferences; that method raises
            // _suppressColumnSettingsEvents while restoring widths, so the restore does not start
            // the debounce timer and write the same widths back.
            HookColumnWidthPersistence();
            ApplyAssetListPreferences();

            // View models expose theme-dependent brushes, so each one is told to re-raise its
            // change notifications.
            ThemeManager.Instance.ThemeChanged += (_, _) =>
            {
                foreach (var vm in _allAssets) vm.NotifyThemeChanged();
            };

            // Refiltering rebuilds the status text, group badges and nav group items in the new
            // language; the column settings popup is rebuilt only when open, since it is rebuilt
            // anyway on each open.
            LocalizationManager.Instance.LanguageChanged += (_, _) =>
            {
                foreach (var vm in _allAssets) vm.NotifyLanguageChanged();
                ApplyFilter();
                BtnToggleLeftNav.ToolTip = L10n[_leftNavCollapsed ? "Tip_ExpandLeftNav" : "Tip_CollapseLeftNav"];
                if (PopupColumnSettings.IsOpen)
                    BuildColumnSettingsPanel();
            };

            // Loads assets and settings, applies the filter, the left-nav state and the list
            // preferences; UpdateNavSelection then paints the Assets button as active.
            LoadAssetsFromStore();
            UpdateNavSelection();

            // Idle protection timer and initial lock
            StartProtectionIdleTimer();
            // _protectionEnabled has been read from the store by LoadAssetsFromStore, so a
            // protected install opens straight into the lock overlay.
            if (_protectionEnabled)
                EnterLock();

            // Drawer exchange: persist the modified asset + refresh list
            SettingsDrawer.Applied += updatedAsset =>
            {
                // The drawer returns a full replacement model; it is matched by Id. If no asset
                // matches, the store is still saved with the unchanged list.
                var existing = _allAssets.FirstOrDefault(a => a.Id == updatedAsset.Id);
                if (existing != null)
                {
                    existing.Model = updatedAsset;
                    existing.TemplateName = ResolveTemplateName(updatedAsset.TemplateId);
                    existing.UpdateExpiryStatus();
                }
                SaveAssetsToStore();
                ApplyFilter();
                TxtStatusBarInfo.Text = L10n["Status_DrawerApplied"];
            };

            // Drawer "save as template": append to the template list
            SettingsDrawer.TemplateSaved += newTmpl =>
            {
                // Appends the new template to the stored list and saves; the asset list is not
                // reloaded, so existing TemplateName labels are unaffected.
                var data = _assetStore.Load();
                var updated = data.Templates.Append(newTmpl).ToList();
                _assetStore.Save(data with { Templates = updated });
                TxtStatusBarInfo.Text = L10n.Format("Status_TemplateSaved", newTmpl.Name);
            };

            // Bind the selected asset to the settings drawer when a session tab requests it
            SessionWorkspace.RequestOpenSettingsDrawer += () =>
            {
                // Checked rows take priority over the grid's focused row; this "first checked,
                // else focused row" rule is also used by Open and Retry.
                var asset = _viewAssets.FirstOrDefault(a => a.IsSelected) ?? GridAssets.SelectedItem as ServerAssetViewModel;
                if (asset != null)
                {
                    var store = _assetStore.Load();
                    SettingsDrawer.BindAsset(asset.Model, store.Templates);
                }
                else
                {
                    MessageBox.Show(L10n["Msg_SelectAssetForDrawer"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };

            // Toggle app fullscreen when the session workspace requests it
            SessionWorkspace.RequestFullscreenToggle += ToggleWorkspaceFullscreen;

            // Identify auth failures and trigger credential re-entry
            SessionWorkspace.SessionConnectFailed += OnSessionConnectFailed;

            SessionWorkspace.RequestOpenAsset += () =>
            {
                // The picker lists all assets, not only the filtered view; cancelling or choosing
                // nothing leaves the workspace unchanged.
                var picker = new AssetPickerWindow(_allAssets.ToList()) { Owner = this };
                if (picker.ShowDialog() != true || picker.SelectedAsset == null)
                    return;
                ConnectServer(picker.SelectedAsset, switchToWorkspace: true);
            };

            // The settings page can change the language directly; ApplyLanguage switches it and
            // persists the choice.
            SettingsView.LanguageSelectionChanged += ApplyLanguage;

            // Copies VNC and SSH settings from the settings page, recomputes the protection
            // hashes, saves everything in one write, then restarts or stops the idle timer to
            // match.
            SettingsView.Saved += () =>
            {
                _vncViewerPath = SettingsView.VncViewerPath;
                _vncArgumentTemplate = SettingsView.VncArgumentTemplate;
                _sshStandaloneWindow = SettingsView.SshStandaloneWindow;
                ApplyVncSettings();
                SshTerminalView.SetDefaults(SettingsView.SshFontSize, SettingsView.SshSchemeIndex);

                // The new password and recovery code are read from the settings page; the old salt
                // and hash are kept unless one of the branches below replaces them.
                bool enabled = SettingsView.ProtectionEnabled;
                int idle = SettingsView.ProtectionIdleMinutes;
                string? newPwd = SettingsView.NewPassword;

                var current = _assetStore.Load();
                string salt = current.ProtectionSalt;
                string hash = current.ProtectionHash;
                string recoverySalt = current.ProtectionRecoverySalt;
                string recoveryHash = current.ProtectionRecoveryHash;

                // Turning protection off clears both the password pair and the recovery pair, so
                // re-enabling later requires a new password.
                if (!enabled)
                {
                    salt = "";
                    hash = "";
                    recoverySalt = "";
                    recoveryHash = "";
                }
                else if (!string.IsNullOrWhiteSpace(newPwd))
                {
                    // A new password (trimmed) replaces the password hash, and a recovery hash is
                    // always created with it from the normalised recovery code. Enabling with a
                    // blank new password keeps the existing hashes.
                    var (newSalt, newHash) = ProtectionHasher.Create(newPwd.Trim());
                    salt = newSalt;
                    hash = newHash;

                    var (newRecoverySalt, newRecoveryHash) = ProtectionHasher.Create(ProtectionHasher.NormalizeRecoveryCode(SettingsView.RecoveryCode));
                    recoverySalt = newRecoverySalt;
                    recoveryHash = newRecoveryHash;
                }

                _protectionEnabled = enabled;
                _protectionIdleMinutes = idle;

                // One write keeps the settings, the protection state and the data-wipe permission
                // consistent in the store.
                _assetStore.Save(current with
                {
                    VncViewerPath = _vncViewerPath,
                    VncArgumentTemplate = _vncArgumentTemplate,
                    SshTerminalFontSize = SettingsView.SshFontSize,
                    SshTerminalScheme = SettingsView.SshSchemeIndex,
                    SshStandaloneWindow = SettingsView.SshStandaloneWindow,
                    ProtectionEnabled = enabled,
                    ProtectionIdleMinutes = idle,
                    ProtectionSalt = salt,
                    ProtectionHash = hash,
                    ProtectionRecoverySalt = recoverySalt,
                    ProtectionRecoveryHash = recoveryHash,
                    ProtectionAllowDataWipe = SettingsView.ProtectionAllowDataWipe
                });

                // Starts the timer when enabled, stops it when disabled.
                StartProtectionIdleTimer();
                // 如果保护功能被关闭且当前锁定，与设置同步退出锁定状态
                if (!enabled && _isLocked)
                    ExitLock();

                // The settings page signals a pending lock request; in that case the confirmation
                // box is skipped so it does not appear on top of the lock.
                if (!SettingsView.IsLockPending)
                    MessageBox.Show(L10n["Settings_Saved"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
            };

            SettingsView.LockRequested += () =>
            {
                // 设置界面触发锁定操作：如果保护功能已启用则进入锁定界面阻止后续操作
                if (_protectionEnabled)
                    EnterLock();
            };
        }

        /// <summary>
        /// Stops the periodic probe and the idle timer so neither fires after the window is gone.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _probe.StopPeriodicProbe();
            _protectionIdleTimer?.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// Toggles a borderless maximised view of the session workspace. Entering saves window
        /// state and details-panel visibility, switches to Sessions and collapses the nav, top rows
        /// and details; leaving restores them from the saved values.
        /// </summary>
        private void ToggleWorkspaceFullscreen()
        {
            if (!_isWorkspaceFullscreen)
            {
                // Captured before any change, since the details panel is collapsed and the window
                // maximised a few lines later.
                _windowStateBeforeFullscreen = WindowState;
                _detailsWasVisibleBeforeFullscreen = ColDetailsPanel.Width.Value > 0;

                // Fullscreen always shows the session workspace, so the mode and visible views are
                // switched first, and the card list is unbound while hidden.
                _navMode = NavMode.Sessions;
                GridAssets.Visibility = Visibility.Collapsed;
                ScrollCardsArea.Visibility = Visibility.Collapsed;
                ItemsCardsGrid.ItemsSource = null;
                SessionWorkspace.Visibility = Visibility.Visible;
                UpdateNavSelection();

                // Width 0 plus Collapsed hides the nav completely; ApplyLeftNavState restores the
                // user's collapsed or expanded width on exit.
                ColLeftNav.Width = new GridLength(0);
                BorderLeftNav.Visibility = Visibility.Collapsed;

                RowTopCommand.Height = new GridLength(0);
                RowTopSettings.Height = new GridLength(0);
                RowTopGroup.Height = new GridLength(0);
                BorderTopCommand.Visibility = Visibility.Collapsed;
                BorderTopSettings.Visibility = Visibility.Collapsed;
                BorderTopGroup.Visibility = Visibility.Collapsed;

                // Collapsing also records nothing: the earlier snapshot is what decides whether it
                // reopens.
                SetDetailsPanelCollapsed(collapsed: true);

                // The style is set to None before maximising, so the maximised window has no title
                // bar or border and the workspace fills the screen.
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;

                _isWorkspaceFullscreen = true;
                SessionWorkspace.SetFullscreenState(true);
                TxtStatusBarInfo.Text = L10n["Status_EnterFullscreen"];
            }
            else
            {
                // Restores the nav to the last user-chosen state rather than always expanded.
                ApplyLeftNavState(_leftNavCollapsed);
                RowTopCommand.Height = new GridLength(LeftNavCollapsedWidth);
                RowTopSettings.Height = GridLength.Auto;
                RowTopGroup.Height = GridLength.Auto;
                BorderTopCommand.Visibility = Visibility.Visible;
                BorderTopSettings.Visibility = Visibility.Visible;
                BorderTopGroup.Visibility = Visibility.Visible;

                if (_detailsWasVisibleBeforeFullscreen)
                    SetDetailsPanelCollapsed(collapsed: false);

                WindowStyle = WindowStyle.SingleBorderWindow;
                // Only Maximized is restored exactly; any other previous state returns as Normal.
                WindowState = _windowStateBeforeFullscreen == WindowState.Maximized
                    ? WindowState.Maximized
                    : WindowState.Normal;

                _isWorkspaceFullscreen = false;
                SessionWorkspace.SetFullscreenState(false);
                TxtStatusBarInfo.Text = L10n["Status_ExitFullscreen"];
            }
        }

        /// <summary>
        /// Clicking a row's template name makes that row the only checked and focused row, then
        /// opens the settings drawer bound to it with the current template list.
        /// </summary>
        private void BtnTemplateName_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ServerAssetViewModel asset)
            {
                foreach (var vm in _viewAssets) vm.IsSelected = false;
                asset.IsSelected = true;
                GridAssets.SelectedItem = asset;

                var store = _assetStore.Load();
                SettingsDrawer.BindAsset(asset.Model, store.Templates);
            }
        }

        private void BtnToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.Instance.ToggleTheme();
        }

        /// <summary>
        /// Builds a fresh popup menu on every click from the supported language list, checking the
        /// current one; the menu opens above the button.
        /// </summary>
        private void BtnToggleLang_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = BtnToggleLang,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top
            };
            foreach (var option in LocalizationManager.SupportedLanguages)
            {
                var item = new MenuItem
                {
                    Header = option.NativeName,
                    IsCheckable = true,
                    IsChecked = option.Language == L10n.CurrentLanguage
                };
                // Copied into a loop-local so each menu item's handler applies its own language.
                var language = option.Language;
                item.Click += (_, _) => ApplyLanguage(language);
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Switches language only when it differs, but always writes the language tag to the store,
        /// so re-selecting the current language still persists it.
        /// </summary>
        private void ApplyLanguage(AppLanguage language)
        {
            if (language != L10n.CurrentLanguage)
                L10n.SetLanguage(language);

            var store = _assetStore.Load();
            _assetStore.Save(store with { Language = LocalizationManager.TagOf(language) });
        }

        /// <summary>
        /// The panel counts as expanded when its column width is above zero; the click inverts
        /// that.
        /// </summary>
        private void BtnToggleDetails_Click(object sender, RoutedEventArgs e)
        {
            bool isExpanded = ColDetailsPanel.Width.Value > 0;
            SetDetailsPanelCollapsed(isExpanded);
        }

        private void SetDetailsPanelCollapsed(bool collapsed)
        {
            // Expanded width is 300 device-independent pixels; collapsing sets it to 0 and hides
            // the panel's parts, leaving only the toggle button visible.
            ColDetailsPanel.Width = new GridLength(collapsed ? 0 : 300);
            BorderRightPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            DetailsScroll.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            DetailsFooter.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            TxtDetailsTitle.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            BtnToggleDetails.Content = collapsed ? "◀" : L10n["Btn_Collapse"];
            BtnToggleDetails.HorizontalAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Right;
        }

        /// <summary>
        /// Flips the collapsed state, applies it and saves it so the next start restores the same
        /// nav width.
        /// </summary>
        private void BtnToggleLeftNav_Click(object sender, RoutedEventArgs e)
        {
            bool collapse = !_leftNavCollapsed;
            ApplyLeftNavState(collapse);
            PersistLeftNavCollapsed(collapse);
        }

        /// <summary>
        /// Sets the field, the label visibility and the nav column width together; the border is
        /// forced visible because fullscreen may have hidden it.
        /// </summary>
        private void ApplyLeftNavState(bool collapsed)
        {
            _leftNavCollapsed = collapsed;
            ApplyLeftNavVisual(collapsed);
            ColLeftNav.Width = new GridLength(collapsed ? LeftNavCollapsedWidth : LeftNavExpandedWidth);
            BorderLeftNav.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Collapsed mode hides all labels, the logo text and the bottom panel, and centres icons
        /// with no side padding; expanded mode shows labels left-aligned with 14 px padding on all
        /// sides.
        /// </summary>
        private void ApplyLeftNavVisual(bool collapsed)
        {
            var textVisibility = collapsed ? Visibility.Collapsed : Visibility.Visible;

            PanelLogoRow.Visibility = textVisibility;
            PanelLogoText.Visibility = textVisibility;
            PanelNavBottom.Visibility = textVisibility;

            TxtNavAssetsLabel.Visibility = textVisibility;
            TxtNavSessionsLabel.Visibility = textVisibility;
            TxtNavFavoritesLabel.Visibility = textVisibility;
            TxtNavRecentLabel.Visibility = textVisibility;
            TxtNavGroupsLabel.Visibility = textVisibility;
            TxtNavGroupsChevron.Visibility = textVisibility;
            TxtNavTemplatesLabel.Visibility = textVisibility;
            TxtNavHelpLabel.Visibility = textVisibility;
            TxtNavSettingsLabel.Visibility = textVisibility;

            // Collapsing also closes the expanded group list; expanding does not reopen it, the
            // user opens it with the Groups button.
            if (collapsed)
                PanelNavGroups.Visibility = Visibility.Collapsed;

            var horizontal = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            var padding = collapsed ? new Thickness(0, 14, 0, 14) : new Thickness(14, 14, 14, 14);

            // Groups is handled separately below because its content stretches to fit the chevron
            // when expanded.
            foreach (var button in new[] { NavBtnAssets, NavBtnSessions, NavBtnFavorites, NavBtnRecent, NavBtnTemplates, NavBtnHelp, NavBtnSettings })
            {
                button.HorizontalContentAlignment = horizontal;
                button.Padding = padding;
            }

            NavBtnGroups.HorizontalContentAlignment = collapsed
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Stretch;
            NavBtnGroups.Padding = padding;

            TxtLeftNavGlyphCollapse.Visibility = textVisibility;
            TxtLeftNavGlyphExpand.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
            BtnToggleLeftNav.HorizontalAlignment = collapsed
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Right;
            BtnToggleLeftNav.ToolTip = L10n[collapsed ? "Tip_ExpandLeftNav" : "Tip_CollapseLeftNav"];
        }

        /// <summary>
        /// Loads, flips one flag and saves, so other stored fields are kept.
        /// </summary>
        private void PersistLeftNavCollapsed(bool collapsed)
        {
            var data = _assetStore.Load();
            _assetStore.Save(data with { IsLeftNavCollapsed = collapsed });
        }

        // ── Asset list column & font settings (persisted to store.json) ────────

        private DataGridColumn? ResolveColumn(string key) => key switch
        {
            "Favorite" => ColFavorite,
            "Select" => ColSelect,
            "Group" => ColGroup,
            "Owner" => ColOwner,
            "Name" => ColName,
            "IpPort" => ColIpPort,
            "Username" => ColUsername,
            "Status" => ColStatus,
            "ExpiresOn" => ColExpiresOn,
            "Note1" => ColNote1,
            "Note2" => ColNote2,
            "Note3" => ColNote3,
            "Note4" => ColNote4,
            "Template" => ColTemplate,
            "Protocol" => ColProtocol,
            "Action" => ColAction,
            _ => null,
        };

        /// <summary>
        /// Reverse of ResolveColumn by reference identity over the known keys; a column not in the
        /// key list returns null and is skipped by the settings panel and by persistence.
        /// </summary>
        private string? KeyOf(DataGridColumn column)
        {
            foreach (string key in AssetListColumnKeys)
            {
                if (ReferenceEquals(ResolveColumn(key), column))
                    return key;
            }
            return null;
        }

        /// <summary>Column resource key (ColXxx) is col + column key, e.g. Group → Col_Group; avoids misreading IpPort as Ip.</summary>
        private static string ColumnKeyToHeaderKey(string key) => "Col_" + key;

        /// <summary>
        /// Restores column order, visibility, widths and font size from the store. Unknown or
        /// duplicate stored keys are dropped and missing keys are appended, so the order always
        /// covers the known columns once.
        /// </summary>
        private void ApplyAssetListPreferences()
        {
            var data = _assetStore.Load();

            // Example: stored ["Name","Bogus","Name","Group"] becomes ["Name","Group"]; the loop
            // below then appends the remaining keys in their default order.
            var order = new List<string>();
            foreach (string key in data.AssetListColumnOrder)
            {
                if (AssetListColumnKeys.Contains(key) && !order.Contains(key))
                    order.Add(key);
            }
            foreach (string key in AssetListColumnKeys)
            {
                if (!order.Contains(key))
                    order.Add(key);
            }

            // DisplayIndex must stay below the grid's column count, so indexes are only assigned
            // while both the list and the grid have room.
            int columnCount = GridAssets.Columns.Count;
            for (int i = 0; i < order.Count && i < columnCount; i++)
            {
                var column = ResolveColumn(order[i]);
                if (column != null)
                    column.DisplayIndex = i;
            }

            // Required columns (Name, Action) are forced visible even if the stored hidden list
            // names them.
            var hidden = new HashSet<string>(data.AssetListHiddenColumns, StringComparer.Ordinal);
            foreach (string key in AssetListColumnKeys)
            {
                var column = ResolveColumn(key);
                if (column == null) continue;

                bool visible = AssetListRequiredColumns.Contains(key) || !hidden.Contains(key);
                column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            // Width restores would otherwise start the debounce timer through
            // OnColumnWidthChanged; the finally block ensures the flag is lowered even if a width
            // value throws.
            _suppressColumnSettingsEvents = true;
            try
            {
                foreach (var (key, width) in data.AssetListColumnWidths)
                {
                    var column = ResolveColumn(key);
                    if (column != null)
                        column.Width = new DataGridLength(width);
                }
            }
            finally
            {
                _suppressColumnSettingsEvents = false;
            }

            // Font size also drives row and header height.
            ApplyAssetListFontSize(data.AssetListFontSize);
        }

        /// <summary>
        /// Write the column width into the store (throttled) when the user drags the column border.
        /// </summary>
        private void HookColumnWidthPersistence()
        {
            // Each tick stops the timer first, so it fires once per burst of width changes rather
            // than repeatedly every 600 ms.
            _columnWidthSaveTimer.Tick += (_, _) =>
            {
                _columnWidthSaveTimer.Stop();
                PersistAssetListPreferences();
            };

            // DataGridColumn.Width has no change event, so a dependency-property descriptor is
            // used to observe it on each column.
            var widthDescriptor = DependencyPropertyDescriptor.FromProperty(
                DataGridColumn.WidthProperty, typeof(DataGridColumn));
            if (widthDescriptor == null)
                return;

            // Only the columns present now are hooked; columns added later would not report width
            // changes.
            foreach (var column in GridAssets.Columns)
                widthDescriptor.AddValueChanged(column, OnColumnWidthChanged);
        }

        /// <summary>
        /// Restarting the timer on each change pushes the save until the drag has been still for
        /// 600 ms.
        /// </summary>
        private void OnColumnWidthChanged(object? sender, EventArgs e)
        {
            if (_suppressColumnSettingsEvents)
                return; // Programmatic reset, not a drag → no persistence needed

            _columnWidthSaveTimer.Stop();
            _columnWidthSaveTimer.Start();
        }

        /// <summary>
        /// Row height is twice the font size rounded, header height that plus 8. Example: size 14
        /// gives rows of 28 and headers of 36; size 9 gives 18 and 26.
        /// </summary>
        private void ApplyAssetListFontSize(double size)
        {
            GridAssets.FontSize = size;
            GridAssets.RowHeight = Math.Round(size * 2);
            GridAssets.ColumnHeaderHeight = Math.Round(size * 2) + 8;
        }

        /// <summary>
        /// The panel is rebuilt before toggling so it reflects the current column order, visibility
        /// and language on each open.
        /// </summary>
        private void BtnColumnSettings_Click(object sender, RoutedEventArgs e)
        {
            BuildColumnSettingsPanel();
            PopupColumnSettings.IsOpen = !PopupColumnSettings.IsOpen;
        }

        /// <summary>
        /// Fills the font-size combo and one row per column (visibility checkbox plus move up/down
        /// buttons) in current display order. Event suppression covers the combo selection set from
        /// code.
        /// </summary>
        private void BuildColumnSettingsPanel()
        {
            _suppressColumnSettingsEvents = true;
            try
            {
                CmbListFontSize.Items.Clear();
                var sizes = new (int Size, string Key)[]
                {
                    (9, ResFontSizeTiny), (12, ResFontSizeSmall), (14, ResFontSizeNormal),
                    (16, ResFontSizeLarge), (18, ResFontSizeXLarge),
                };
                // Chooses the preset nearest the current font size; ties keep the earlier entry
                // because the comparison is strictly less. Example: a current size of 13 is 1 away
                // from both 12 and 14, so 12 (Small) is selected.
                int current = (int)Math.Round(GridAssets.FontSize);
                int selected = 0;
                int bestDiff = int.MaxValue;
                for (int i = 0; i < sizes.Length; i++)
                {
                    CmbListFontSize.Items.Add(new ComboBoxItem
                    {
                        Content = L10n[sizes[i].Key],
                        Tag = sizes[i].Size,
                    });

                    int diff = Math.Abs(sizes[i].Size - current);
                    if (diff < bestDiff) { bestDiff = diff; selected = i; }
                }
                CmbListFontSize.SelectedIndex = selected;
            }
            finally
            {
                _suppressColumnSettingsEvents = false;
            }

            PanelColumnToggles.Children.Clear();
            // Ordering by DisplayIndex makes the list match what the user sees, so up and down
            // buttons move columns on screen.
            var ordered = GridAssets.Columns.OrderBy(c => c.DisplayIndex).ToList();
            var buttonStyle = TryFindResource("ModernButtonStyle") as Style;
            for (int i = 0; i < ordered.Count; i++)
            {
                var column = ordered[i];
                // Columns without a known key cannot be persisted, so they get no row.
                string? key = KeyOf(column);
                if (key == null)
                    continue;

                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

                // 操作按钮停靠在右侧，位于显示开关行的最右边
                var btnDown = new Button
                {
                    Content = L10n[ResColSettingsMoveDown],
                    Tag = key,
                    Style = buttonStyle,
                    Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(4, 0, 0, 0),
                    IsEnabled = i < ordered.Count - 1,
                    ToolTip = L10n[ResColSettingsMoveDown],
                };
                // Docked right before the checkbox is added, so the checkbox fills the remaining
                // width on the left. The down button is disabled on the last row and the up button
                // on the first.
                btnDown.Click += ColumnMoveDown_Click;
                DockPanel.SetDock(btnDown, Dock.Right);
                row.Children.Add(btnDown);

                var btnUp = new Button
                {
                    Content = L10n[ResColSettingsMoveUp],
                    Tag = key,
                    Style = buttonStyle,
                    Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(4, 0, 0, 0),
                    IsEnabled = i > 0,
                    ToolTip = L10n[ResColSettingsMoveUp],
                };
                btnUp.Click += ColumnMoveUp_Click;
                DockPanel.SetDock(btnUp, Dock.Right);
                row.Children.Add(btnUp);

                // The checkbox text uses the Col_ resource key; required columns show their state
                // but cannot be toggled.
                var check = new CheckBox
                {
                    Content = L10n[ColumnKeyToHeaderKey(key)],
                    Tag = key,
                    IsChecked = column.Visibility == Visibility.Visible,
                    IsEnabled = !AssetListRequiredColumns.Contains(key),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                check.Checked += ColumnVisibility_Changed;
                check.Unchecked += ColumnVisibility_Changed;
                row.Children.Add(check);

                PanelColumnToggles.Children.Add(row);
            }
        }

        /// <summary>
        /// Applies a visibility change from the popup and saves preferences. A required column is
        /// forced back to visible and nothing is saved.
        /// </summary>
        private void ColumnVisibility_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressColumnSettingsEvents)
                return;

            if (sender is not CheckBox cb || cb.Tag is not string key)
                return;

            var column = ResolveColumn(key);
            if (column == null) return;

            if (AssetListRequiredColumns.Contains(key))
            {
                column.Visibility = Visibility.Visible;
                return;
            }

            column.Visibility = cb.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PersistAssetListPreferences();
        }

        private void ColumnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string key)
                MoveColumn(key, -1);
        }

        private void ColumnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string key)
                MoveColumn(key, 1);
        }

        /// <summary>
        /// Swaps DisplayIndex with the column at the neighbouring position. Example: moving the
        /// column at index 4 up (delta -1) gives it index 3 and the column that had 3 gets 4;
        /// moving index 0 up is ignored.
        /// </summary>
        private void MoveColumn(string key, int delta)
        {
            var column = ResolveColumn(key);
            if (column == null) return;

            int target = column.DisplayIndex + delta;
            if (target < 0 || target >= GridAssets.Columns.Count)
                return;

            // If no column holds the target index the move is skipped rather than leaving two
            // columns on the same position.
            var neighbor = GridAssets.Columns.FirstOrDefault(c => c.DisplayIndex == target);
            if (neighbor == null) return;

            int oldIndex = column.DisplayIndex;
            column.DisplayIndex = target;
            neighbor.DisplayIndex = oldIndex;

            // The panel is rebuilt so the button enable states and row order follow the new
            // positions.
            BuildColumnSettingsPanel();
            PersistAssetListPreferences();
        }

        /// <summary>
        /// Combo item tags hold the point size; applying it also updates row and header heights
        /// before saving.
        /// </summary>
        private void CmbListFontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressColumnSettingsEvents)
                return;

            if (CmbListFontSize.SelectedItem is ComboBoxItem item && item.Tag is int size)
            {
                ApplyAssetListFontSize(size);
                PersistAssetListPreferences();
            }
        }

        /// <summary>
        /// Snapshot the full "column visibility / order / width / font size" preferences of the asset list into the store;
        /// Also called by the user after drag width / toggle checkbox / move up and down / change font.
        /// </summary>
        private void PersistAssetListPreferences()
        {
            // Hidden keys are every known column not currently visible, so required columns are
            // never written as hidden while ColumnVisibility_Changed keeps them visible.
            var hidden = GridAssets.Columns
                .Where(c => c.Visibility != Visibility.Visible)
                .Select(c => KeyOf(c))
                .Where(k => k != null)
                .Cast<string>()
                .ToList();

            // Order is the known keys sorted by display position; ApplyAssetListPreferences reads
            // it back in the same sense.
            var order = GridAssets.Columns.OrderBy(c => c.DisplayIndex).Select(c => KeyOf(c))
                .Where(k => k != null)
                .Cast<string>()
                .ToList();

            var widths = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var column in GridAssets.Columns)
            {
                var key = KeyOf(column);
                if (key == null) continue;

                // Star or auto widths are not absolute, so the rendered ActualWidth is stored
                // instead; a column never laid out reports 0 and is left out, keeping any stored
                // width from being replaced with zero.
                double currentWidth = column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth;
                if (currentWidth > 0)
                    widths[key] = Math.Round(currentWidth);
            }

            // Loads then saves with `with`, so only the four list-preference fields change.
            var data = _assetStore.Load();
            _assetStore.Save(data with
            {
                AssetListHiddenColumns = hidden,
                AssetListColumnOrder = order,
                AssetListColumnWidths = widths,
                AssetListFontSize = GridAssets.FontSize
            });
        }

        /// <summary>
        /// Shows the table or card view and hides every other page; the view toggle buttons swap
        /// the primary and surface colours to show which is active.
        /// </summary>
        private void ShowAssetsArea(bool gridView)
        {
            _isGridView = gridView;

            // Switching back to the asset area should leave the Workspace and Help pages
            SessionWorkspace.Visibility = Visibility.Collapsed;
            HelpManual.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Collapsed;
            TemplateManagement.Visibility = Visibility.Collapsed;
            GridAssets.Visibility = gridView ? Visibility.Collapsed : Visibility.Visible;
            ScrollCardsArea.Visibility = gridView ? Visibility.Visible : Visibility.Collapsed;

            // Cards are bound only while the card view is visible; in table mode the card list has
            // no items.
            ItemsCardsGrid.ItemsSource = gridView ? _viewAssets : null;

            // Resource brushes are looked up at each call, so after a theme change the colours
            // follow on the next switch.
            BtnViewTable.Background = (SolidColorBrush)Application.Current.Resources[gridView ? "SurfaceBackground" : "Primary"];
            BtnViewTable.Foreground = gridView ? (Brush)Application.Current.Resources["AppForeground"] : Brushes.White;
            BtnViewGrid.Background = (SolidColorBrush)Application.Current.Resources[gridView ? "Primary" : "SurfaceBackground"];
            BtnViewGrid.Foreground = gridView ? Brushes.White : (Brush)Application.Current.Resources["AppForeground"];
        }

        private void BtnViewTable_Click(object sender, RoutedEventArgs e) => ShowAssetsArea(false);

        private void BtnViewGrid_Click(object sender, RoutedEventArgs e) => ShowAssetsArea(true);

        /// <summary>
        /// Card button tags carry the view model; connecting from a card switches to the workspace.
        /// </summary>
        private void BtnCardConnect_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ServerAssetViewModel asset)
                ConnectServer(asset);
        }

        /// <summary>
        /// Card edit mirrors row edit but also re-raises the favourite notification, since the
        /// edited model may carry a different favourite flag.
        /// </summary>
        private void BtnCardEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ServerAssetViewModel asset)
                return;

            var dlg = CreateServerEditDialog(asset.Model);
            if (dlg.ShowDialog() != true)
                return;

            // The dialog's result goes through ApplyRememberPassword so the stored encrypted
            // password matches the dialog's remember choice.
            asset.Model = ApplyRememberPassword(dlg.Asset, dlg.RememberPassword);
            asset.TemplateName = ResolveTemplateName(asset.Model.TemplateId);
            asset.UpdateExpiryStatus();
            asset.NotifyFavoriteChanged();
            SaveAssetsToStore();
            ApplyFilter();
        }

        // ==========================================
        // Navigation & filtering
        // ==========================================

        private void NavBtnAssets_Click(object sender, RoutedEventArgs e)
        {
            // Entering Assets clears the group filter but keeps the search keyword.
            _navMode = NavMode.Assets;
            _activeGroupFilter = "";
            ApplyFilter();
            ShowAssetsArea(_isGridView);
            UpdateNavSelection();
        }

        /// <summary>
        /// Sessions has no filtering; it only swaps in the workspace view.
        /// </summary>
        private void NavBtnSessions_Click(object sender, RoutedEventArgs e) => ShowWorkspaceArea();

        /// <summary>
        /// Template page is reloaded each time it is opened so it shows the stored list as it is
        /// now.
        /// </summary>
        private void NavBtnTemplates_Click(object sender, RoutedEventArgs e)
        {
            _navMode = NavMode.Templates;

            GridAssets.Visibility = Visibility.Collapsed;
            ScrollCardsArea.Visibility = Visibility.Collapsed;
            SessionWorkspace.Visibility = Visibility.Collapsed;
            HelpManual.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Collapsed;
            TemplateManagement.Visibility = Visibility.Visible;
            TemplateManagement.Reload();
            UpdateNavSelection();
        }

        private void NavBtnHelp_Click(object sender, RoutedEventArgs e)
        {
            _navMode = NavMode.Help;

            GridAssets.Visibility = Visibility.Collapsed;
            ScrollCardsArea.Visibility = Visibility.Collapsed;
            SessionWorkspace.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Collapsed;
            TemplateManagement.Visibility = Visibility.Collapsed;
            HelpManual.Visibility = Visibility.Visible;
            UpdateNavSelection();
        }

        private void NavBtnSettings_Click(object sender, RoutedEventArgs e)
        {
            _navMode = NavMode.Settings;

            GridAssets.Visibility = Visibility.Collapsed;
            ScrollCardsArea.Visibility = Visibility.Collapsed;
            SessionWorkspace.Visibility = Visibility.Collapsed;
            HelpManual.Visibility = Visibility.Collapsed;
            TemplateManagement.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Visible;
            UpdateNavSelection();
        }

        /// <summary>
        /// Used by the Sessions button and by ConnectServer when a connection should bring the
        /// workspace forward.
        /// </summary>
        private void ShowWorkspaceArea()
        {
            _navMode = NavMode.Sessions;

            // Leave Assets/Help display
            GridAssets.Visibility = Visibility.Collapsed;
            ScrollCardsArea.Visibility = Visibility.Collapsed;
            // The card list is unbound while hidden, matching ShowAssetsArea.
            ItemsCardsGrid.ItemsSource = null;
            HelpManual.Visibility = Visibility.Collapsed;
            SettingsView.Visibility = Visibility.Collapsed;
            TemplateManagement.Visibility = Visibility.Collapsed;
            SessionWorkspace.Visibility = Visibility.Visible;
            UpdateNavSelection();
        }

        private void NavBtnFavorites_Click(object sender, RoutedEventArgs e)
        {
            _navMode = NavMode.Favorites;
            _activeGroupFilter = "";
            ApplyFilter();
            ShowAssetsArea(_isGridView);
            UpdateNavSelection();
        }

        private void NavBtnRecent_Click(object sender, RoutedEventArgs e)
        {
            _navMode = NavMode.Recent;
            _activeGroupFilter = "";
            ApplyFilter();
            ShowAssetsArea(_isGridView);
            UpdateNavSelection();
        }

        /// <summary>
        /// The Groups button toggles the group list; collapsing only hides the list and leaves the
        /// current page and filter as they are.
        /// </summary>
        private void NavBtnGroups_Click(object sender, RoutedEventArgs e)
        {
            // Toggle group list expand/collapse
            bool expand = PanelNavGroups.Visibility != Visibility.Visible;
            PanelNavGroups.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
            TxtNavGroupsChevron.Text = expand ? "▾" : "▸";

            // Expanding enters Groups mode with no group filter, which lists every asset sorted by
            // group then name.
            if (!expand)
                return;

            _navMode = NavMode.Groups;
            _activeGroupFilter = "";
            ApplyFilter();
            ShowAssetsArea(_isGridView);
            UpdateNavSelection();
        }

        // Group item tapped in leftNav: show servers in this group only
        private void NavGroupItem_Click(object sender, RoutedEventArgs e)
        {
            // Group items carry the group name as Tag; the "Total" item carries "" and therefore
            // clears the filter while staying in Groups mode.
            if (sender is Button btn && btn.Tag is string group)
            {
                _navMode = NavMode.Groups;
                _activeGroupFilter = group;
                ApplyFilter();
                ShowAssetsArea(_isGridView);
            }
        }

        /// <summary>
        /// Paints each nav button from the current mode: the active one gets the selected
        /// background, primary text, semi-bold weight and a 3 px left border.
        /// </summary>
        private void UpdateNavSelection()
        {
            var navButtons = new[]
            {
                (NavMode.Assets, NavBtnAssets),
                (NavMode.Sessions, NavBtnSessions),
                (NavMode.Favorites, NavBtnFavorites),
                (NavMode.Recent, NavBtnRecent),
                (NavMode.Groups, NavBtnGroups),
                (NavMode.Templates, NavBtnTemplates),
                (NavMode.Help, NavBtnHelp),
                (NavMode.Settings, NavBtnSettings)
            };

            foreach (var (mode, button) in navButtons)
            {
                bool isActive = mode == _navMode;
                button.Background = isActive ? (SolidColorBrush)Application.Current.Resources["SelectedBackground"] : Brushes.Transparent;
                button.Foreground = isActive ? (Brush)Application.Current.Resources["Primary"] : (Brush)Application.Current.Resources["AppForeground"];
                button.FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal;
                button.BorderBrush = (Brush)Application.Current.Resources["Primary"];
                button.BorderThickness = isActive ? new Thickness(3, 0, 0, 0) : new Thickness(0, 0, 0, 0);
            }
        }

        // ==========================================
        // Data loading, referencing & saving
        // ==========================================

        private void LoadAssetsFromStore()
        {
            // Replaces every view model from the stored assets and reloads window-level settings;
            // earlier selection and status values held by old view models are lost.
            var data = _assetStore.Load();
            _allAssets.Clear();
            // These fields feed later saves; SaveAssetsToStore writes the API URL and VNC values
            // back from them.
            _rememberPassword = data.RememberPassword;
            _assetApiUrl = data.AssetApiUrl;
            _vncViewerPath = data.VncViewerPath;
            _vncArgumentTemplate = data.VncArgumentTemplate;
            _sshStandaloneWindow = data.SshStandaloneWindow;
            _protectionEnabled = data.ProtectionEnabled;
            _protectionIdleMinutes = data.ProtectionIdleMinutes;
            // Pushes VNC settings to the workspace and the settings page before any connection can
            // be made.
            ApplyVncSettings();
            SettingsView.LoadSettings(_vncViewerPath, _vncArgumentTemplate, data.SshTerminalFontSize, data.SshTerminalScheme, data.SshStandaloneWindow, data.ProtectionEnabled, data.ProtectionIdleMinutes, !string.IsNullOrWhiteSpace(data.ProtectionHash), data.ProtectionAllowDataWipe);
            SshTerminalView.SetDefaults(data.SshTerminalFontSize, data.SshTerminalScheme);
            // Setting IsChecked here would otherwise run ChkRememberPassword_Changed, which may
            // clear encrypted passwords and save.
            _suppressRememberToggle = true;
            ChkRememberPassword.IsChecked = _rememberPassword;
            _suppressRememberToggle = false;

            // The stored probe result restores Online or Offline; assets never probed keep the
            // view model's initial status.
            foreach (var model in data.Assets)
            {
                var vm = new ServerAssetViewModel(model);
                // Restore last probe status from persistence so previously reachable servers still show as reachable after restart
                if (model.LastProbeReachable.HasValue)
                    vm.SetStatus(model.LastProbeReachable.Value ? AssetStatusKind.Online : AssetStatusKind.Offline);
                // Template names are resolved once per asset here; each call loads the store
                // again.
                vm.TemplateName = ResolveTemplateName(model.TemplateId);
                RegisterAsset(vm);
            }
            ApplyFilter();
            // Nav state and list preferences are applied after the filter so they reflect the
            // loaded store.
            ApplyLeftNavState(data.IsLeftNavCollapsed);
            ApplyAssetListPreferences();
        }

        /// <summary>
        /// Removing before adding keeps one subscription even if the same view model is registered
        /// twice.
        /// </summary>
        private void RegisterAsset(ServerAssetViewModel vm)
        {
            vm.PropertyChanged -= OnAssetSelectionChanged;
            vm.PropertyChanged += OnAssetSelectionChanged;
            _allAssets.Add(vm);
        }

        /// <summary>
        /// Only IsSelected changes update the summary; other property changes are ignored.
        /// </summary>
        private void OnAssetSelectionChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_suppressSelectAllSync)
                return;

            if (e.PropertyName == nameof(ServerAssetViewModel.IsSelected))
                UpdateSelectionSummary();
        }

        /// <summary>
        /// Updates the selected-count text and sets the header checkbox to a three-state value for
        /// the current view.
        /// </summary>
        private void UpdateSelectionSummary()
        {
            int selected = _viewAssets.Count(a => a.IsSelected);
            TxtSelectedCount.Text = L10n.Format("Status_SelectedCount", selected);

            var headerCheck = GetSelectAllHeaderCheckBox();
            if (headerCheck == null)
                return;

            int total = _viewAssets.Count;
            _suppressSelectAllSync = true;
            try
            {
                // Empty view or nothing selected gives unchecked, all selected gives checked,
                // anything else gives the indeterminate (null) state. Example: 3 of 5 selected →
                // null; 5 of 5 → true.
                headerCheck.IsChecked = total == 0
                    ? false
                    : selected == 0
                        ? false
                        : selected == total ? true : null;
            }
            finally
            {
                _suppressSelectAllSync = false;
            }
        }

        /// <summary>
        /// The select-all checkbox lives in a column header; the first header that is a CheckBox is
        /// used, or null if none is found.
        /// </summary>
        private CheckBox? GetSelectAllHeaderCheckBox()
        {
            foreach (var column in GridAssets.Columns)
            {
                if (column.Header is CheckBox check)
                    return check;
            }

            return null;
        }

        /// <summary>
        /// Returns "-" both for no template and for a template id no longer in the store.
        /// </summary>
        private string ResolveTemplateName(Guid? templateId)
        {
            if (templateId == null) return "-";
            var store = _assetStore.Load();
            return store.Templates.FirstOrDefault(t => t.Id == templateId)?.Name ?? "-";
        }

        /// <summary>
        /// Writes the current models plus the API URL and VNC settings from the fields; other
        /// stored data is kept by `with`.
        /// </summary>
        private void SaveAssetsToStore()
        {
            var data = _assetStore.Load();
            var models = _allAssets.Select(vm => vm.Model).ToList();
            _assetStore.Save(data with
            {
                Assets = models,
                AssetApiUrl = _assetApiUrl,
                VncViewerPath = _vncViewerPath,
                VncArgumentTemplate = _vncArgumentTemplate
            });
        }

        /// <summary>
        /// The workspace reads these when it starts a VNC session, so they must be pushed after
        /// each load or settings save.
        /// </summary>
        private void ApplyVncSettings()
        {
            SessionWorkspace.VncViewerPath = _vncViewerPath;
            SessionWorkspace.VncArgumentTemplate = _vncArgumentTemplate;
        }

        // ==========================================
        // Filtering, search & group badges
        // ==========================================

        private void ApplyFilter()
        {
            // Rebuilds the visible subset from scratch: mode filter and ordering first, then the
            // group filter, then the keyword search.
            _viewAssets.Clear();
            IEnumerable<ServerAssetViewModel> source = _allAssets;

            switch (_navMode)
            {
                case NavMode.Favorites:
                    // Favorites keeps list order; Recent keeps only assets ever opened, newest
                    // first.
                    source = source.Where(a => a.Model.IsFavorite);
                    break;
                case NavMode.Recent:
                    // LastAccessedAt is set by ConnectServer, so an asset appears here after its
                    // first connect attempt.
                    source = source.Where(a => a.Model.LastAccessedAt != null)
                                   .OrderByDescending(a => a.Model.LastAccessedAt);
                    break;
                case NavMode.Groups:
                    // 分组浏览：默认显示全部分组，选定后过滤，并按组名、服务器名排序展示
                    source = source.OrderBy(a => a.Group).ThenBy(a => a.Name);
                    break;
            }

            // Group filter is case-insensitive; it can combine with any mode, though only group
            // actions set it to non-empty.
            if (!string.IsNullOrWhiteSpace(_activeGroupFilter))
                source = source.Where(a => string.Equals(a.Group, _activeGroupFilter, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(_searchKeyword))
            {
                // Keyword matching is case-insensitive substring over name, host, group, owner and
                // the first three custom notes.
                source = source.Where(a =>
                    a.Name.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase) ||
                    a.Host.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase) ||
                    a.Group.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase) ||
                    a.Owner.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase) ||
                    a.CustomNote1.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase) ||
                    a.CustomNote2.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase) ||
                    a.CustomNote3.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var item in source)
                _viewAssets.Add(item);

            // Each refilter clears the checkboxes of every asset, including ones now hidden, so
            // batch actions cannot act on rows the user can no longer see.
            _suppressSelectAllSync = true;
            foreach (var vm in _allAssets)
                vm.IsSelected = false;
            _suppressSelectAllSync = false;

            RefreshGroupBadges();
            UpdateSelectionSummary();

            // Status text depends on the mode. Example: 12 assets in 3 groups with the filter
            // showing 4 gives a groups text built from 3 and 4; other modes report total and shown
            // counts.
            TxtStatusBarInfo.Text = _navMode switch
            {
                NavMode.Favorites => L10n.Format("Status_FavoritesView", _viewAssets.Count),
                NavMode.Recent => L10n.Format("Status_RecentView", _viewAssets.Count),
                NavMode.Groups => L10n.Format("Status_GroupsView", _allAssets.Select(a => a.Group).Distinct().Count(), _viewAssets.Count),
                _ => L10n.Format("Status_Total", _allAssets.Count, _viewAssets.Count)
            };
        }

        /// <summary>
        /// Rebuilds the expiry banner, the group badge strip and the nav group list from
        /// _allAssets, marking the badge that matches the current group filter.
        /// </summary>
        private void RefreshGroupBadges()
        {
            PanelGroupBadges.Children.Clear();

            // Expiry summary banner
            var expiringOrExpired = _allAssets.Where(a => a.IsExpiredOrNear).ToList();
            if (expiringOrExpired.Count > 0)
            {
                BtnExpirySummaryBanner.Visibility = Visibility.Visible;
                BtnExpirySummaryBanner.Content = L10n.Format("Status_ExpiryBanner", expiringOrExpired.Count);
                BtnExpirySummaryBanner.ToolTip = string.Join("\n", expiringOrExpired.Select(a =>
                    L10n.Format("Tip_ExpiryBannerItem", a.Name, a.IpPortDisplay, a.ExpiresOnDisplay)));
            }
            else
            {
                BtnExpirySummaryBanner.Visibility = Visibility.Collapsed;
                BtnExpirySummaryBanner.ToolTip = null;
            }

            var primary = (SolidColorBrush)Application.Current.Resources["Primary"];
            var normalBg = (SolidColorBrush)Application.Current.Resources["SurfaceBackground"];
            var borderBrush = (Brush)Application.Current.Resources["BorderBrush"];
            var fg = (Brush)Application.Current.Resources["AppForeground"];

            // Active badges are larger and bold with the primary colour; the tag holds the group
            // name for GroupBadge_Click.
            Button CreateBadge(string content, string tag, bool active)
            {
                var btn = new Button
                {
                    Content = content,
                    Margin = active ? new Thickness(4, 0, 4, 0) : new Thickness(4, 2, 4, 2),
                    Padding = active ? new Thickness(16, 7, 16, 7) : new Thickness(10, 4, 10, 4),
                    Background = active ? primary : normalBg,
                    Foreground = active ? Brushes.White : fg,
                    BorderBrush = active ? primary : borderBrush,
                    BorderThickness = new Thickness(1),
                    FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = active ? 14 : 12,
                    Cursor = Cursors.Hand,
                    Tag = tag,
                };
                btn.Click += GroupBadge_Click;
                return btn;
            }

            // The "Total" badge has an empty tag, so clicking it clears the group filter; it is
            // active when no filter is set.
            PanelGroupBadges.Children.Add(CreateBadge(L10n.Format("Tag_Total", _allAssets.Count),
                "", string.IsNullOrEmpty(_activeGroupFilter)));

            // Groups are ordered by name; each badge shows the group name and its count, e.g.
            // "Prod(4)".
            foreach (var group in _allAssets.GroupBy(a => a.Group).OrderBy(g => g.Key))
            {
                bool active = string.Equals(_activeGroupFilter, group.Key, StringComparison.OrdinalIgnoreCase);
                PanelGroupBadges.Children.Add(CreateBadge(
                    $"{group.Key}({group.Count()})", group.Key, active));
            }

            // Also refresh leftNav group list in sync
            RefreshNavGroups();
        }

        /// <summary>
        /// Same grouping as the badges but rendered as nav items; the active item is the one whose
        /// tag equals the filter ignoring case, so "" marks "Total" active when unfiltered.
        /// </summary>
        private void RefreshNavGroups()
        {
            PanelNavGroups.Children.Clear();
            var fg = (Brush)Application.Current.Resources["AppForeground"];

            Button CreateItem(string content, string? tag)
            {
                bool active = string.Equals(_activeGroupFilter, tag, StringComparison.OrdinalIgnoreCase);
                var btn = new Button
                {
                    Content = content,
                    Tag = tag,
                    Margin = new Thickness(0, 1, 0, 1),
                    Padding = new Thickness(10, 6, 8, 6),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = active ? (Brush)Application.Current.Resources["Primary"] : fg,
                    FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                    FontSize = 12,
                    Cursor = Cursors.Hand,
                };
                btn.Click += NavGroupItem_Click;
                return btn;
            }

            // The "Total" entry's empty tag clears the group filter when clicked.
            PanelNavGroups.Children.Add(CreateItem(L10n.Format("Tag_Total", _allAssets.Count), ""));

            foreach (var group in _allAssets.GroupBy(a => a.Group).OrderBy(g => g.Key))
                PanelNavGroups.Children.Add(CreateItem($"{group.Key} ({group.Count()})", group.Key));
        }

        private void BtnExpirySummaryBanner_Click(object sender, RoutedEventArgs e)
        {
            // Quickly filter assets labeled as near/past expiry
            _activeGroupFilter = "";
            _searchKeyword = "";
            TxtSearchKeyword.Text = "";
            // Fills the view directly instead of through ApplyFilter, so the current mode's filter
            // and ordering are bypassed and the badges are not rebuilt.
            _viewAssets.Clear();
            foreach (var item in _allAssets.Where(a => a.IsExpiredOrNear))
                _viewAssets.Add(item);
            _suppressSelectAllSync = true;
            foreach (var vm in _allAssets)
                vm.IsSelected = false;
            _suppressSelectAllSync = false;
            UpdateSelectionSummary();
            TxtStatusBarInfo.Text = L10n.Format("Status_ExpiryFilter", _viewAssets.Count);
        }

        private void BtnRetryConnection_Click(object sender, RoutedEventArgs e)
        {
            // Retry the current selected asset
            var target = _viewAssets.FirstOrDefault(a => a.IsSelected) ?? GridAssets.SelectedItem as ServerAssetViewModel;
            // Uses the same target rule as Open: first checked row in the view, else the grid's
            // focused row.
            if (target != null)
            {
                TxtStatusBarInfo.Text = L10n.Format("Status_Retrying", target.Name, target.IpPortDisplay);
                ConnectServer(target);
            }
            else
            {
                MessageBox.Show(L10n["Msg_SelectAssetForRetry"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Badge clicks change only the group filter; the mode and search keyword stay as they are.
        /// </summary>
        private void GroupBadge_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string group)
            {
                _activeGroupFilter = group;
                ApplyFilter();
            }
        }

        /// <summary>
        /// The keyword is trimmed; an empty or whitespace result disables keyword filtering.
        /// </summary>
        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            _searchKeyword = TxtSearchKeyword.Text.Trim();
            ApplyFilter();
        }

        /// <summary>
        /// Enter in the search box runs the same search as the button.
        /// </summary>
        private void TxtSearchKeyword_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                BtnSearch_Click(sender, e);
        }

        /// <summary>
        /// Clears both filters but keeps the current mode.
        /// </summary>
        private void BtnShowAll_Click(object sender, RoutedEventArgs e)
        {
            _activeGroupFilter = "";
            _searchKeyword = "";
            TxtSearchKeyword.Text = "";
            ApplyFilter();
        }

        /// <summary>
        /// Header click selects all visible rows unless every one is already selected, in which
        /// case it clears them; an empty view results in no change.
        /// </summary>
        private void ChkSelectAllHeader_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressSelectAllSync)
                return;

            bool allSelected = _viewAssets.Count > 0 && _viewAssets.All(a => a.IsSelected);
            foreach (var vm in _viewAssets)
                vm.IsSelected = !allSelected;
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Flips each visible row independently; hidden rows keep their state.
        /// </summary>
        private void BtnInvertSelect_Click(object sender, RoutedEventArgs e)
        {
            foreach (var vm in _viewAssets)
                vm.IsSelected = !vm.IsSelected;
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Implements checkbox-style row selection on mouse down: a plain click makes the clicked
        /// row the only selected and focused one, Ctrl or Shift adds it to the selection. The event
        /// is not marked handled, so the grid's own handling still runs.
        /// </summary>
        private void GridAssets_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
                return;

            // Hit a button/input inside the cell: let it handle the click, do not steal the focus row or make WPF jump in either direction
            if (IsInteractiveElement(source))
                return;

            // Second press of a double-click: leave it to the double-click handler, which connects
            if (e.ClickCount == 2)
            {
                return;
            }

            // Clicks outside any data row (headers, empty area) leave the selection unchanged.
            var row = FindAncestorRow(source);
            if (row?.DataContext is not ServerAssetViewModel vm)
                return;

            // Shift adds a single row like Ctrl; it does not select a range.
            bool multi = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            if (!multi)
            {
                foreach (var item in _viewAssets)
                {
                    if (!ReferenceEquals(item, vm))
                        item.IsSelected = false;
                }
                GridAssets.SelectedItem = vm;
            }

            // Set after clearing others, so the clicked row ends selected even if it was already
            // selected.
            vm.IsSelected = true;
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Walks up the visual tree from the click target until reaching the row; a button, text
        /// box, combo box or hyperlink on the way means the click belongs to that control.
        /// </summary>
        private static bool IsInteractiveElement(DependencyObject source)
        {
            DependencyObject? current = source;
            while (current != null && current is not DataGridRow)
            {
                if (current is System.Windows.Controls.Primitives.ButtonBase or TextBox or ComboBox or System.Windows.Documents.Hyperlink)
                    return true;

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest enclosing row, or null when the click did not land inside one.
        /// </summary>
        private static DataGridRow? FindAncestorRow(DependencyObject source)
        {
            DependencyObject? current = source;
            while (current != null && current is not DataGridRow)
                current = VisualTreeHelper.GetParent(current);

            return current as DataGridRow;
        }

        /// <summary>
        /// New assets start from the window-level remember setting; the dialog gets the existing
        /// groups, SSH assets for jump-host choice, and templates.
        /// </summary>
        private void BtnAddServer_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ServerEditDialog(null, CollectGroups(), _rememberPassword, CollectAssetModels(), CollectTemplates()) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                var vm = new ServerAssetViewModel(ApplyRememberPassword(dlg.Asset, dlg.RememberPassword));
                vm.TemplateName = ResolveTemplateName(vm.Model.TemplateId);
                RegisterAsset(vm);
                SaveAssetsToStore();
                ApplyFilter();
            }
        }

        private List<string> CollectGroups()
        {
            // Only unique, non-empty group names
            return _allAssets.Select(a => a.Group).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().ToList();
        }

        /// <summary>Collect existing SSH assets for jump server drop-down selection.</summary>
        private List<ServerAsset> CollectAssetModels()
        {
            // Only SSH assets are offered as jump hosts; protocol comparison ignores case.
            return _allAssets.Select(a => a.Model)
                .Where(a => string.Equals(a.Protocol, ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private ServerEditDialog CreateServerEditDialog(ServerAsset existing)
        {
            // Remember defaults to on if the global setting is on or this asset already has a
            // stored encrypted password.
            return new ServerEditDialog(existing, CollectGroups(), _rememberPassword || !string.IsNullOrEmpty(existing.EncryptedPassword), CollectAssetModels(), CollectTemplates())
            {
                Owner = this
            };
        }

        /// <summary>Load connection template list (for drop-down selection in the editor window).</summary>
        private List<ConnectionTemplate> CollectTemplates()
        {
            // Copies the stored list so the dialog gets its own list instance.
            return _assetStore.Load().Templates.ToList();
        }

        /// <summary>
        /// Makes the model's EncryptedPassword follow the dialog's remember choice. Off strips it;
        /// on encrypts the plain Password if one was entered, otherwise keeps whatever was there.
        /// </summary>
        private ServerAsset ApplyRememberPassword(ServerAsset model, bool remember)
        {
            // Returns the same instance when there is nothing to strip, avoiding a needless copy.
            if (!remember)
                return model.EncryptedPassword == null ? model : model with { EncryptedPassword = null };

            // Choosing remember for one asset also switches the window-wide Remember checkbox on.
            if (!_rememberPassword)
                ChkRememberPassword.IsChecked = true;

            if (!string.IsNullOrEmpty(model.Password))
                return model with { EncryptedPassword = CredentialProtector.Protect(model.Password) };

            return model;
        }

        private void BtnFavoriteRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ServerAssetViewModel asset)
                return;

            // Records are immutable, so toggling creates a new model; the view model is told
            // separately so the star updates.
            asset.Model = asset.Model with { IsFavorite = !asset.Model.IsFavorite };
            asset.NotifyFavoriteChanged();
            SaveAssetsToStore();
            // Only the Favorites view can change membership from this toggle, so other views skip
            // the refilter and keep their checkboxes.
            if (_navMode == NavMode.Favorites)
                ApplyFilter();

            TxtStatusBarInfo.Text = asset.Model.IsFavorite
                ? L10n.Format("Status_Favorited", asset.Name)
                : L10n.Format("Status_Unfavorited", asset.Name);
        }

        /// <summary>
        /// Row edit: on OK the model is replaced, template name and expiry status recalculated,
        /// saved and the view refiltered.
        /// </summary>
        private void BtnEditRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ServerAssetViewModel asset)
                return;

            var dlg = CreateServerEditDialog(asset.Model);
            if (dlg.ShowDialog() == true)
            {
                asset.Model = ApplyRememberPassword(dlg.Asset, dlg.RememberPassword);
                asset.TemplateName = ResolveTemplateName(asset.Model.TemplateId);
                asset.UpdateExpiryStatus();
                SaveAssetsToStore();
                ApplyFilter();
            }
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ServerAssetViewModel asset)
                return;

            if (MessageBox.Show(L10n.Format("Msg_ConfirmDelete", asset.Name, asset.IpPortDisplay),
                    L10n["Msg_DeleteTitle"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Removal from _allAssets followed by save and refilter also drops it from the
                // view.
                _allAssets.Remove(asset);
                SaveAssetsToStore();
                ApplyFilter();
            }
        }

        /// <summary>
        /// Deletes all checked rows in the current view after one confirmation.
        /// </summary>
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selected = _viewAssets.Where(a => a.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(L10n["Msg_SelectToDelete"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The confirmation lists at most 10 assets. Example: 13 selected shows 10 lines plus a
            // "more" line with 3.
            var details = selected.Take(10).Select(a => $"• {a.Name} ({a.IpPortDisplay})").ToList();
            if (selected.Count > 10)
                details.Add(L10n.Format("Msg_DeleteListMore", selected.Count - 10));

            string listText = string.Join("\n", details);
            if (MessageBox.Show(L10n.Format("Msg_ConfirmBatchDelete", selected.Count, listText),
                    L10n["Msg_BatchDeleteTitle"], MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                foreach (var vm in selected)
                    _allAssets.Remove(vm);
                SaveAssetsToStore();
                ApplyFilter();
            }
        }

        /// <summary>
        /// Assigns one template to all checked visible rows. The picker's selected id may be null,
        /// which clears the template and shows "-".
        /// </summary>
        private void BtnBatchTemplate_Click(object sender, RoutedEventArgs e)
        {
            var selected = _viewAssets.Where(a => a.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(L10n["Msg_SelectAsset"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var store = _assetStore.Load();
            var picker = new TemplatePickerDialog(store.Templates) { Owner = this };
            if (picker.ShowDialog() != true)
                return;

            Guid? templateId = picker.SelectedTemplateId;
            foreach (var vm in selected)
            {
                vm.Model = vm.Model with { TemplateId = templateId };
                vm.TemplateName = ResolveTemplateName(templateId);
            }

            // No refilter here, so the checkboxes stay as they were and the count is reset from
            // the selected list.
            TxtSelectedCount.Text = L10n.Format("Status_SelectedCount", selected.Count);
            SaveAssetsToStore();
        }

        /// <summary>
        /// Imports from CSV or Excel, merges by trimmed host plus port, asks how to handle each
        /// conflict unless the user chose "apply to all", then saves once and reports counts.
        /// </summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = L10n["Dlg_ImportTitle"],
                Filter = L10n["Dlg_ImportFilter"]
            };

            if (openFileDialog.ShowDialog() != true) return;

            try
            {
                // Excel files go through the Excel importer, everything else is read as CSV
                string ext = Path.GetExtension(openFileDialog.FileName).ToLowerInvariant();
                CsvImportResult result;
                // Extension check is case-insensitive via ToLowerInvariant; any other extension,
                // including none, is parsed as CSV text.
                if (ext == ".xls" || ext == ".xlsx")
                {
                    using var stream = File.OpenRead(openFileDialog.FileName);
                    result = AssetExcelImportService.Import(stream);
                }
                else
                {
                    result = AssetCsvService.ImportCsv(File.ReadAllText(openFileDialog.FileName));
                }

                // Key comparison ignores case. Example: existing " Host-A " on 3389 and imported
                // "host-a" on 3389 both map to host-a:3389 and conflict.
                var existingByKey = new Dictionary<string, ServerAssetViewModel>(StringComparer.OrdinalIgnoreCase);
                foreach (var existing in _allAssets)
                    existingByKey[HostPortKey(existing.Host, existing.Port)] = existing;

                int added = 0, overwritten = 0, dupSkipped = 0;
                ImportConflictAction? sticky = null; // Default strategy chosen by the user: "apply to all conflicts"

                foreach (var model in result.Assets)
                {
                    // Passwords are encrypted only when the window-wide remember setting is on;
                    // otherwise the model is stored as imported.
                    var pwdProtected = _rememberPassword && !string.IsNullOrEmpty(model.Password)
                        ? model with { EncryptedPassword = CredentialProtector.Protect(model.Password) }
                        : model;

                    string key = HostPortKey(pwdProtected.Host, pwdProtected.Port);
                    // A conflict uses the sticky choice if one was set, else asks; cancelling the
                    // dialog counts as Skip.
                    if (existingByKey.TryGetValue(key, out var existingVm))
                    {
                        ImportConflictAction action;
                        if (sticky.HasValue)
                        {
                            action = sticky.Value;
                        }
                        else
                        {
                            // Example: the user picks Overwrite with "apply to all" on the first
                            // conflict; each later conflict in this import overwrites without
                            // asking.
                            action = AskImportConflict(existingVm, pwdProtected, out bool applyToAll);
                            if (applyToAll)
                                sticky = action;
                        }

                        if (action == ImportConflictAction.Skip)
                        {
                            dupSkipped++;
                            continue;
                        }

                        existingVm.Model = pwdProtected with { Id = existingVm.Id }; // Keep original Id for future edits
                        existingVm.TemplateName = ResolveTemplateName(existingVm.Model.TemplateId);
                        existingVm.UpdateExpiryStatus();
                        existingVm.NotifyAllChanged();
                        overwritten++;
                    }
                    else
                    {
                        var vm = new ServerAssetViewModel(pwdProtected);
                        RegisterAsset(vm);
                        // New entries are added to the key map, so a second row for the same host
                        // and port in the same file is treated as a conflict with the first.
                        existingByKey[key] = vm;
                        added++;
                    }
                }

                SaveAssetsToStore();
                ApplyFilter();

                string message = L10n.Format("Msg_ImportDone", added);
                if (overwritten > 0)
                    message += "\n" + L10n.Format("Msg_ImportOverwritten", overwritten);
                if (dupSkipped > 0)
                    message += "\n" + L10n.Format("Msg_ImportDupSkipped", dupSkipped);
                if (result.Errors.Count > 0)
                    message += "\n" + L10n.Format("Msg_ImportSkipped", result.Errors.Count);
                // The format hint is shown only when nothing was added, overwritten or skipped as
                // duplicate.
                if (added == 0 && overwritten == 0 && dupSkipped == 0)
                    message += "\n\n" + L10n["Msg_ImportFormatHint"];

                MessageBox.Show(message, L10n["Msg_ImportDoneTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(L10n.Format("Msg_ImportFailed", ex.Message), L10n["Msg_ErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the merge key; the host is trimmed but case is left to the dictionary comparer.
        /// </summary>
        private static string HostPortKey(string host, int port) => $"{host.Trim()}:{port}";

        /// <summary>Ask the user how to handle a conflicting import when one already exists in the list.</summary>
        private ImportConflictAction AskImportConflict(ServerAssetViewModel existing, ServerAsset imported, out bool applyToAll)
        {
            // Returns the dialog's action on OK; on cancel returns Skip and applyToAll is false,
            // so the next conflict asks again.
            var dialog = new ImportConflictDialog(existing.IpPortDisplay, existing.Name, imported.Name) { Owner = this };
            bool? ok = dialog.ShowDialog();
            applyToAll = ok == true && dialog.ApplyToAll;
            return ok == true ? dialog.Action : ImportConflictAction.Skip;
        }

        /// <summary>
        /// Exports checked visible rows, or the whole view if none are checked. Fields are chosen
        /// first; including passwords or SSH key paths each needs an extra Yes.
        /// </summary>
        private void BtnExportSelected_Click(object sender, RoutedEventArgs e)
        {
            // Only rows in the current view are exported, so rows hidden by filters are left out
            // even if checked earlier.
            var exportTarget = _viewAssets.Where(a => a.IsSelected).Select(a => a.Model).ToList();
            if (exportTarget.Count == 0)
                exportTarget = _viewAssets.Select(a => a.Model).ToList();

            if (exportTarget.Count == 0)
            {
                MessageBox.Show(L10n["Msg_ExportedEmpty"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Select fields to export first: by default passwords and SSH key paths are not included in the export file (avoid accidental plaintext leakage when transferring via third-party cloud disk)
            var fieldDialog = new ExportFieldsDialog { Owner = this };
            if (fieldDialog.ShowDialog() != true)
                return;

            // Each risk warning is asked only when its field was picked; answering No cancels the
            // whole export.
            var fields = fieldDialog.SelectedFields;
            if (fields.Password && MessageBox.Show(L10n["ExpFld_RiskBody"], L10n["ExpFld_RiskTitle"], MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            if (fields.SshKeyPath && MessageBox.Show(L10n["ExpFld_KeyPathRiskBody"], L10n["ExpFld_KeyPathRiskTitle"], MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Default name carries a local timestamp, e.g. Servers_Export_20240101_093000.csv for
            // 09:30:00.
            var saveFileDialog = new SaveFileDialog
            {
                Title = L10n["Dlg_ExportTitle"],
                Filter = L10n["Dlg_ExportFilter"],
                FileName = $"Servers_Export_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    string csv = AssetCsvService.ExportCsv(exportTarget, fields);
                    // Encoding.UTF8 writes a byte-order mark before the text.
                    File.WriteAllText(saveFileDialog.FileName, csv, Encoding.UTF8);
                    string exportMessage = L10n.Format("Msg_ExportDone", exportTarget.Count, saveFileDialog.FileName);
                    if (!fields.Password)
                        exportMessage += "\n\n" + L10n["Msg_ExportDoneNoPwd"];
                    MessageBox.Show(exportMessage, L10n["Msg_ExportDoneTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(L10n.Format("Msg_ExportFailed", ex.Message), L10n["Msg_ErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Resolution buttons write into the SSH window boxes when that panel is visible, otherwise
        /// into the RDP boxes.
        /// </summary>
        private (TextBox WidthBox, TextBox HeightBox) SizeTargets =>
            PanelSshWindowSize.Visibility == Visibility.Visible
                ? (TxtSshWidth, TxtSshHeight)
                : (TxtWidth, TxtHeight);

        /// <summary>
        /// Reset puts SSH boxes back to SshWindow's defaults and RDP boxes to 1920 × 1080.
        /// </summary>
        private void BtnResetResolution_Click(object sender, RoutedEventArgs e)
        {
            var (widthBox, heightBox) = SizeTargets;
            if (widthBox == TxtSshWidth)
            {
                widthBox.Text = SshWindow.DefaultWidth.ToString();
                heightBox.Text = SshWindow.DefaultHeight.ToString();
                return;
            }

            widthBox.Text = "1920";
            heightBox.Text = "1080";
        }

        /// <summary>
        /// Presets divide the primary screen size in device-independent units. Example on 1920 ×
        /// 1080: half each way gives 960 × 540.
        /// </summary>
        private void BtnScreen14_Click(object sender, RoutedEventArgs e)
        {
            int screenWidth = (int)SystemParameters.PrimaryScreenWidth;
            int screenHeight = (int)SystemParameters.PrimaryScreenHeight;
            var (widthBox, heightBox) = SizeTargets;
            widthBox.Text = (screenWidth / 2).ToString();
            heightBox.Text = (screenHeight / 2).ToString();
        }

        /// <summary>
        /// One third width by half height; on 1920 × 1080 that is 640 × 540.
        /// </summary>
        private void BtnScreen16_Click(object sender, RoutedEventArgs e)
        {
            int screenWidth = (int)SystemParameters.PrimaryScreenWidth;
            int screenHeight = (int)SystemParameters.PrimaryScreenHeight;
            var (widthBox, heightBox) = SizeTargets;
            widthBox.Text = (screenWidth / 3).ToString();
            heightBox.Text = (screenHeight / 2).ToString();
        }

        /// <summary>
        /// One third each way; on 1920 × 1080 that is 640 × 360.
        /// </summary>
        private void BtnScreen19_Click(object sender, RoutedEventArgs e)
        {
            int screenWidth = (int)SystemParameters.PrimaryScreenWidth;
            int screenHeight = (int)SystemParameters.PrimaryScreenHeight;
            var (widthBox, heightBox) = SizeTargets;
            widthBox.Text = (screenWidth / 3).ToString();
            heightBox.Text = (screenHeight / 3).ToString();
        }

        /// <summary>
        /// Half width, full height; on 1920 × 1080 that is 960 × 1080.
        /// </summary>
        private void BtnSplitH_Click(object sender, RoutedEventArgs e)
        {
            int screenWidth = (int)SystemParameters.PrimaryScreenWidth;
            int screenHeight = (int)SystemParameters.PrimaryScreenHeight;
            var (widthBox, heightBox) = SizeTargets;
            widthBox.Text = (screenWidth / 2).ToString();
            heightBox.Text = screenHeight.ToString();
        }

        /// <summary>
        /// Full width, half height; on 1920 × 1080 that is 1920 × 540.
        /// </summary>
        private void BtnSplitV_Click(object sender, RoutedEventArgs e)
        {
            int screenWidth = (int)SystemParameters.PrimaryScreenWidth;
            int screenHeight = (int)SystemParameters.PrimaryScreenHeight;
            var (widthBox, heightBox) = SizeTargets;
            widthBox.Text = screenWidth.ToString();
            heightBox.Text = (screenHeight / 2).ToString();
        }

        /// <summary>
        /// Saves inspector sizes into the grid's focused asset: SSH window size for SSH assets when
        /// that panel shows, else RDP size when that panel shows; VNC assets get neither.
        /// </summary>
        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            if (GridAssets.SelectedItem is ServerAssetViewModel asset)
            {
                // An unparseable or non-positive box clears the asset's override to null, so later
                // connects fall back to template or toolbar values.
                if (_inspectorProtocol.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase) && PanelSshWindowSize.Visibility == Visibility.Visible)
                {
                    asset.Model = asset.Model with
                    {
                        SshWindowWidth = ParsePositiveInt(TxtSshWidth.Text),
                        SshWindowHeight = ParsePositiveInt(TxtSshHeight.Text)
                    };
                }
                else if (PanelRdpResolution.Visibility == Visibility.Visible)
                {
                    asset.Model = asset.Model with
                    {
                        RdpWidth = ParsePositiveInt(TxtWidth.Text),
                        RdpHeight = ParsePositiveInt(TxtHeight.Text)
                    };
                }
            }
            // The store is saved and the message shown even when no asset is selected.
            SaveAssetsToStore();
            MessageBox.Show(L10n["Msg_SettingsSaved"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Accepts only whole numbers above zero after trimming. Examples: " 1280 " → 1280, "0" →
        /// null, "abc" → null.
        /// </summary>
        private static int? ParsePositiveInt(string text)
        {
            if (!int.TryParse(text.Trim(), out int value) || value <= 0)
                return null;
            return value;
        }

        private void BtnFeedback_Click(object sender, RoutedEventArgs e)
        {
            // Only try mailto when a mail client is registered; otherwise show the fallback message
            if (HasMailClient())
            {
                // OpenBrowserUrl catches its own exceptions and reports them, so once a handler is
                // registered the method returns here and the fallback message is not shown.
                try
                {
                    OpenBrowserUrl("mailto:feedback@opennodedesk.example?subject=OpenNodeDesk%20Feedback");
                    return;
                }
                catch { }
            }

            MessageBox.Show(L10n["Msg_FeedbackFallback"], L10n["Msg_FeedbackTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Whether the current user has a mailto handler chosen (HKCU UserChoice) whose open command is registered in HKCR.</summary>
        private static bool HasMailClient()
        {
            // Reads the per-user mailto choice, then checks that the chosen ProgId has a non-blank
            // open command in the classes root; any missing key or value gives false.
            using var reg = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
            if (reg?.GetValue("ProgId") is not string userChoiceProgId || string.IsNullOrWhiteSpace(userChoiceProgId))
                return false;

            using var cls = Registry.ClassesRoot.OpenSubKey($@"{userChoiceProgId}\shell\open\command");
            return cls?.GetValue(null) is string cmd && !string.IsNullOrWhiteSpace(cmd);
        }

        private void BtnSyncCloud_Click(object sender, RoutedEventArgs e)
        {
            // Open cloud synchronization configuration window (FastRDP API access)
            var syncDialog = new FastRdpSyncDialog(_assetApiUrl) { Owner = this };
            // Synced assets are registered as new view models without template names resolved; the
            // dialog's API URL is saved with them.
            if (syncDialog.ShowDialog() == true && syncDialog.SyncedAssets.Count > 0)
            {
                int added = 0;
                foreach (var model in syncDialog.SyncedAssets)
                {
                    var vm = new ServerAssetViewModel(model);
                    RegisterAsset(vm);
                    added++;
                }

                _assetApiUrl = syncDialog.ApiUrl;
                SaveAssetsToStore();
                ApplyFilter();
                MessageBox.Show(L10n.Format("Msg_SyncDone", added), L10n["Msg_SyncDoneTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Both buttons share one async routine; async void is needed for event handlers and
        /// awaiting keeps exceptions on the UI context.
        /// </summary>
        private async void BtnProbe_Click(object sender, RoutedEventArgs e)
            => await RunBatchProbeAsync();

        private async void BtnBatchProbe_Click(object sender, RoutedEventArgs e)
            => await RunBatchProbeAsync();

        /// <summary>
        /// Probes every visible asset, shows Probing while waiting, then records latency or offline
        /// and a UTC timestamp in each model before saving.
        /// </summary>
        private async Task RunBatchProbeAsync()
        {
            BtnProbe.IsEnabled = false;
            BtnBatchProbe.IsEnabled = false;
            TxtStatusBarInfo.Text = L10n["Status_ProbingAll"];

            // Only the filtered view is probed; hidden assets keep their previous status.
            foreach (var vm in _viewAssets)
                vm.SetStatus(AssetStatusKind.Probing);

            var assets = _viewAssets.Select(v => v.Model).ToList();
            // Buttons are disabled first, so another batch cannot start while this await is
            // pending.
            var results = await _probe.ProbeBatchAsync(assets);

            foreach (var vm in _viewAssets)
            {
                // A latency value means reachable and is shown as latency; a null value means
                // unreachable.
                if (results.TryGetValue(vm.Id, out int? latency))
                {
                    if (latency.HasValue)
                    {
                        vm.SetStatus(AssetStatusKind.Latency, latency.Value);
                        vm.Model = vm.Model with { LastProbeReachable = true, LastProbeAt = DateTimeOffset.UtcNow };
                    }
                    else
                    {
                        vm.SetStatus(AssetStatusKind.Offline);
                        vm.Model = vm.Model with { LastProbeReachable = false, LastProbeAt = DateTimeOffset.UtcNow };
                    }
                }
            }

            SaveAssetsToStore();
            BtnProbe.IsEnabled = true;
            BtnBatchProbe.IsEnabled = true;
            TxtStatusBarInfo.Text = L10n["Status_ProbeDone"];
        }

        /// <summary>
        /// Restarts periodic probing on each edit when the value is at least 5 seconds; anything
        /// else stops it. Example: typing 30 passes through 3 (stops) and then 30 (starts every 30
        /// seconds).
        /// </summary>
        private void TxtProbeInterval_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The handler can run during InitializeComponent, before _probe is assigned.
            if (_probe == null) return;
            // The probe receives the current model list; assets added later are not in it until
            // the interval is edited again.
            if (int.TryParse(TxtProbeInterval.Text.Trim(), out int sec) && sec >= 5)
            {
                _probe.StartPeriodicProbe(sec, _allAssets.Select(a => a.Model), _assetStore);
            }
            else
            {
                _probe.StopPeriodicProbe();
            }
        }

        /// <summary>Whether to save passwords is bound to the service directory store.json; when switching, the recorded "Save Password" value must also be stored.</summary>
        private void ChkRememberPassword_Changed(object sender, RoutedEventArgs e)
        {
            // Applies a user change to the global remember setting, clearing encrypted passwords
            // when it is turned off, then saves assets and the flag together.
            if (_suppressRememberToggle) return;
            _rememberPassword = ChkRememberPassword.IsChecked == true;

            if (!_rememberPassword)
            {
                // Clear cached passwords when opting out to avoid leaking to store.json
                foreach (var vm in _allAssets)
                {
                    if (!string.IsNullOrEmpty(vm.Model.EncryptedPassword))
                        vm.Model = vm.Model with { EncryptedPassword = null };
                }
            }

            // Assets are written in the same save as the flag, so the store never holds the new
            // flag with the old passwords.
            var store = _assetStore.Load();
            _assetStore.Save(store with
            {
                Assets = _allAssets.Select(vm => vm.Model).ToList(),
                RememberPassword = _rememberPassword
            });

            TxtStatusBarInfo.Text = _rememberPassword
                ? L10n["Status_RememberPasswordOn"]
                : L10n["Status_RememberPasswordOff"];
        }

        private void OnProbeCompleted(object? sender, List<ServerAsset> updatedList)
        {
            // Probe results may arrive on a worker thread, so the view models are updated through
            // the dispatcher. Only the probe fields are copied, so edits made while the probe ran
            // are kept.
            Dispatcher.InvokeAsync(() =>
            {
                // ToDictionary throws on a repeated Id, so the probe's list must contain each
                // asset once.
                var updatedMap = updatedList.ToDictionary(a => a.Id);
                foreach (var vm in _allAssets)
                {
                    if (updatedMap.TryGetValue(vm.Id, out var updated))
                    {
                        vm.Model = vm.Model with { LastProbeReachable = updated.LastProbeReachable, LastProbeAt = updated.LastProbeAt };
                        // Periodic results show Online or Offline only; latency is shown only
                        // after a manual batch probe.
                        vm.SetStatus(updated.LastProbeReachable == true
                            ? AssetStatusKind.Online
                            : AssetStatusKind.Offline);
                    }
                }
                TxtStatusBarInfo.Text = L10n.Format("Status_ProbeScheduled", DateTime.Now.ToString("HH:mm:ss"));
            });
        }

        /// <summary>
        /// Opens the first checked visible row, or the grid's focused row, and switches to the
        /// workspace.
        /// </summary>
        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            var selected = _viewAssets.FirstOrDefault(a => a.IsSelected) ?? GridAssets.SelectedItem as ServerAssetViewModel;
            if (selected == null)
            {
                MessageBox.Show(L10n["Msg_SelectToConnect"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ConnectServer(selected);
        }

        /// <summary>
        /// Records the access time, saves, then opens the session by protocol: SSH (tab or
        /// standalone window), VNC (workspace tab) or RDP (workspace tab with resolved options).
        /// Errors are shown in the hint panel instead of being thrown.
        /// </summary>
        private void ConnectServer(ServerAssetViewModel vm, bool switchToWorkspace = true)
        {
            // Toolbar width and height become 0 when the boxes do not parse; 0 later means "no
            // toolbar value".
            int w = 0, h = 0;
            int.TryParse(TxtWidth.Text.Trim(), out w);
            int.TryParse(TxtHeight.Text.Trim(), out h);

            // The combo item's Tag holds the depth; if nothing is selected or the tag is not a
            // number the default depth is used.
            int depth = ProtocolKeys.DefaultColorDepth;
            if (CmbColorDepth.SelectedItem is ComboBoxItem cbi && int.TryParse(cbi.Tag?.ToString(), out int d))
                depth = d;

            // Saved before connecting, so the access time is kept even if the connection fails.
            var asset = vm.Model with { LastAccessedAt = DateTimeOffset.UtcNow };
            vm.Model = asset;
            SaveAssetsToStore();

            // In Recent the new timestamp changes the order, so the view is rebuilt.
            if (_navMode == NavMode.Recent)
                ApplyFilter();

            // Protocol comparison ignores case; SSH and VNC each return from their block, so RDP
            // handles every other protocol value.
            if (string.Equals(asset.Protocol, ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string password = asset.Password;
                    string keyPath = asset.SshKeyPath;
                    string username = asset.Username;
                    // The plain password wins; the encrypted one is decrypted only when no plain
                    // password is set.
                    if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(asset.EncryptedPassword))
                        password = CredentialProtector.Unprotect(asset.EncryptedPassword);

                    // No usable credentials at all (no password, no key): ask the user once up front
                    if (string.IsNullOrEmpty(password) && string.IsNullOrWhiteSpace(keyPath))
                    {
                        var credentialDialog = new SshCredentialDialog(username, _rememberPassword) { Owner = this };
                        if (credentialDialog.ShowDialog() != true)
                            return;

                        username = credentialDialog.Username;
                        password = credentialDialog.Password;
                        keyPath = credentialDialog.PrivateKeyPath ?? "";
                        // The dialog's remember choice applies to this asset only; declining
                        // stores no encrypted password.
                        asset = asset with
                        {
                            EncryptedPassword = credentialDialog.RememberPassword
                                ? CredentialProtector.Protect(password)
                                : null
                        };
                    }

                    // The username and key path from this attempt are saved before launching, so a
                    // failed connect still keeps what the user entered.
                    asset = asset with { Username = username, SshKeyPath = keyPath ?? "" };
                    vm.Model = asset;
                    SaveAssetsToStore();

                    // Jump host: if configured and still exists in the list, pass it along with the SSH connection
                    ServerAsset? jumpTarget = null;
                    string? jumpPassword = null;
                    // The jump host is looked up by id among current assets; a deleted jump host
                    // leaves both values null and the session connects directly.
                    if (asset.JumpAssetId is { } jumpId)
                    {
                        jumpTarget = _allAssets.FirstOrDefault(a => a.Model.Id == jumpId)?.Model;
                        if (jumpTarget != null && !string.IsNullOrEmpty(jumpTarget.Password))
                            jumpPassword = jumpTarget.Password;
                        else if (jumpTarget != null && !string.IsNullOrEmpty(jumpTarget.EncryptedPassword))
                            jumpPassword = CredentialProtector.Unprotect(jumpTarget.EncryptedPassword);
                    }

                    // Standalone windows take missing window sizes from the asset's template;
                    // tabbed sessions get the asset as is.
                    if (_sshStandaloneWindow)
                    {
                        var store = _assetStore.Load();
                        // Example: asset SshWindowWidth null and template width 1000 gives a
                        // window 1000 wide; an asset value wins over the template.
                        var sshTemplate = asset.TemplateId is { } sshTemplateId
                            ? store.Templates.FirstOrDefault(t => t.Id == sshTemplateId)
                            : null;
                        var sshAsset = asset with
                        {
                            SshWindowWidth = asset.SshWindowWidth ?? sshTemplate?.SshWindowWidth,
                            SshWindowHeight = asset.SshWindowHeight ?? sshTemplate?.SshWindowHeight
                        };

                        var win = new SshWindow(sshAsset, password, keyPath, null, jumpTarget, jumpPassword) { Owner = this };
                        win.Show();
                        TxtStatusBarInfo.Text = L10n.Format("Status_SshOpened", asset.Name);
                    }
                    else
                    {
                        // The null argument is passed in the same position as in the standalone
                        // call.
                        SessionWorkspace.AddSession(asset, password, keyPath, null, jumpTarget, jumpPassword);

                        if (switchToWorkspace)
                            ShowWorkspaceArea();
                        TxtStatusBarInfo.Text = switchToWorkspace
                            ? L10n.Format("Status_SshOpened", asset.Name)
                            : L10n.Format("Status_ConnectBackground", asset.Name);
                    }
                    // A successful launch hides any error left from a previous attempt.
                    BorderConnectionErrorHint.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    TxtErrorReason.Text = L10n.Format("Msg_SshConnectFailed", ex.Message);
                    BorderConnectionErrorHint.Visibility = Visibility.Visible;
                    TxtStatusBarInfo.Text = L10n.Format("Status_ConnectFailed", ex.Message);
                }
                // Return keeps the SSH path from falling through to the VNC and RDP branches.
                return;
            }

            if (string.Equals(asset.Protocol, ProtocolKeys.Vnc, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A missing viewer is reported as a warning instead of an error, and the error
                    // hint is hidden.
                    if (VncLauncher.ResolveViewer(_vncViewerPath) == null)
                    {
                        MessageBox.Show(L10n["Msg_VncViewerMissing"], L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Warning);
                        TxtStatusBarInfo.Text = L10n["Msg_VncViewerMissing"];
                        BorderConnectionErrorHint.Visibility = Visibility.Collapsed;
                        return;
                    }

                    string password = asset.Password;
                    if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(asset.EncryptedPassword))
                        password = CredentialProtector.Unprotect(asset.EncryptedPassword);

                    // VNC sessions get only the password; size and redirect settings do not apply.
                    SessionWorkspace.AddSession(asset, password, null);

                    if (switchToWorkspace)
                        ShowWorkspaceArea();
                    TxtStatusBarInfo.Text = switchToWorkspace
                        ? L10n.Format("Status_VncOpened", asset.Name)
                        : L10n.Format("Status_ConnectBackground", asset.Name);
                    BorderConnectionErrorHint.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    TxtErrorReason.Text = L10n.Format("Msg_VncConnectFailed", ex.Message);
                    BorderConnectionErrorHint.Visibility = Visibility.Visible;
                    TxtStatusBarInfo.Text = L10n.Format("Status_ConnectFailed", ex.Message);
                }

                return;
            }

            // RDP path: decrypts the password if needed, finds the template, and resolves each
            // option in order toolbar override → asset → template → default.
            try
            {
                string password = asset.Password;
                if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(asset.EncryptedPassword))
                    password = CredentialProtector.Unprotect(asset.EncryptedPassword);

                // A template id that no longer exists leaves template null, so the toolbar and
                // defaults are used.
                var store = _assetStore.Load();
                ConnectionTemplate? template = null;
                if (asset.TemplateId is { } templateId)
                    template = store.Templates.FirstOrDefault(t => t.Id == templateId);

                // Untouched toolbar boxes give null so they do not override. Audio counts an
                // indeterminate box as on (only unchecked is off); drive and clipboard count only
                // checked as on.
                bool? driveMap = _driveToolbarTouched ? ChkDriveMap.IsChecked == true : null;
                bool? audio = _audioToolbarTouched ? ChkAudio.IsChecked != false : null;
                bool? clipboard = _clipboardToolbarTouched ? ChkClipboard.IsChecked == true : null;

                // Resolution uses the template whenever one exists, even if its value is null.
                // Example: asset width null, template width null, toolbar 1280 → width null; with
                // no template the result is 1280. Redirect defaults are drives off, audio and
                // clipboard on.
                var effectiveAsset = asset with
                {
                    RdpWidth = asset.RdpWidth ?? (template != null ? template.RdpWidth : (w > 0 ? w : (int?)null)),
                    RdpHeight = asset.RdpHeight ?? (template != null ? template.RdpHeight : (h > 0 ? h : (int?)null)),
                    RdpColorDepth = asset.RdpColorDepth ?? template?.RdpColorDepth ?? depth,
                    RedirectDrives = driveMap ?? asset.RedirectDrives ?? template?.RedirectDrives ?? false,
                    RedirectAudio = audio ?? asset.RedirectAudio ?? template?.RedirectAudio ?? true,
                    RedirectClipboard = clipboard ?? asset.RedirectClipboard ?? template?.RedirectClipboard ?? true,
                };

                // The template is passed along so the workspace can apply its other settings.
                SessionWorkspace.AddSession(effectiveAsset, password, null, template: template);

                if (switchToWorkspace)
                    ShowWorkspaceArea();
                TxtStatusBarInfo.Text = switchToWorkspace
                    ? L10n.Format("Status_RdpOpened", asset.Name)
                    : L10n.Format("Status_ConnectBackground", asset.Name);
                // Replaces the normal status text once after the clipboard box has been checked.
                if (_clipboardHintArmed && !_clipboardHintShown)
                {
                    TxtStatusBarInfo.Text = L10n["Status_ClipboardSecurityHint"];
                    _clipboardHintShown = true;
                }
                BorderConnectionErrorHint.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                TxtErrorReason.Text = L10n.Format("Msg_RdpConnectFailed", ex.Message);
                BorderConnectionErrorHint.Visibility = Visibility.Visible;
                TxtStatusBarInfo.Text = L10n.Format("Status_ConnectFailed", ex.Message);
            }
        }

        /// <summary>When an SSH session fails, identify authentication errors and prompt the user to re-enter credentials.</summary>
        private void OnSessionConnectFailed(SessionItemViewModel sessionVm, string error)
        {
            // Raised from a worker thread; the call is re-run on the UI thread synchronously so
            // the dialog and view updates happen there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnSessionConnectFailed(sessionVm, error));
                return;
            }

            // Only SSH failures are examined; others are ignored without changing the status text.
            var asset = sessionVm.Asset;
            if (!string.Equals(asset.Protocol, ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase))
                return;

            if (!string.IsNullOrEmpty(error))
                TxtStatusBarInfo.Text = L10n.Format("Status_ConnectFailed", error);

            if (string.IsNullOrEmpty(error))
                return;

            // Keyword match on the error text, ignoring case. Example: "Permission denied
            // (publickey)" matches; "Connection timed out" does not.
            bool isAuthError = error.Contains("auth", StringComparison.OrdinalIgnoreCase)
                || error.Contains("authentication", StringComparison.OrdinalIgnoreCase)
                || error.Contains("permission denied", StringComparison.OrdinalIgnoreCase)
                || error.Contains("credential", StringComparison.OrdinalIgnoreCase);
            if (!isAuthError)
                return;

            var targetVm = _allAssets.FirstOrDefault(a => a.Id == asset.Id);
            if (targetVm == null)
                return;

            // The prompt is offered only for assets with a stored encrypted password.
            if (string.IsNullOrEmpty(targetVm.Model.EncryptedPassword))
                return;

            // Prevent repeated popups for the same asset; prompt at most one window per asset.
            if (!_authRetryPrompted.Add(targetVm.Id))
                return;

            // The dialog starts with the stored username and the global remember setting.
            var credentialDialog = new SshCredentialDialog(targetVm.Model.Username, _rememberPassword)
            {
                Owner = this,
                Title = L10n["Cred_ReenterTitle"]
            };
            if (credentialDialog.ShowDialog() != true)
                return;

            // A blank key path from the dialog keeps the old path; the new password is kept in
            // plain form on the model and encrypted only if remember was chosen.
            targetVm.Model = targetVm.Model with
            {
                Username = credentialDialog.Username,
                SshKeyPath = credentialDialog.PrivateKeyPath ?? targetVm.Model.SshKeyPath,
                Password = credentialDialog.Password,
                EncryptedPassword = credentialDialog.RememberPassword
                    ? CredentialProtector.Protect(credentialDialog.Password)
                    : null
            };
            SaveAssetsToStore();

            // Close the old disconnected tab and transition straight into a new connection to avoid bouncing back to the main page.
            SessionWorkspace.CloseSession(sessionVm);
            TxtStatusBarInfo.Text = L10n["Status_CredReenter"];
            // The reconnect uses the updated model, which has a plain password, so no second
            // credential prompt appears.
            ConnectServer(targetVm, switchToWorkspace: true);
        }

        /// <summary>
        /// UseShellExecute lets the shell open the URL with its registered handler; failures are
        /// shown instead of thrown.
        /// </summary>
        private static void OpenBrowserUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(L10n.Format("Msg_BrowserFailed", ex.Message));
            }
        }
        /// <summary>
        /// Marks a redirect checkbox as user-set; the flag stays set for the window's lifetime, so
        /// later connects always pass its current value.
        /// </summary>
        private void RedirectToolbar_Changed(object sender, RoutedEventArgs e)
        {
            // "Manual selection confirmation": don't override manual switches with default values when connecting
            if (sender == ChkDriveMap) _driveToolbarTouched = true;
            else if (sender == ChkAudio) _audioToolbarTouched = true;
            else if (sender == ChkClipboard) _clipboardToolbarTouched = true;
        }

        /// <summary>
        /// Double-click connects without switching pages; clicks on buttons or inputs inside a row
        /// are ignored.
        /// </summary>
        private void GridAssets_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source || IsInteractiveElement(source))
                return;

            // Double-click a row: connect in the background without leaving the asset list
            var asset = FindAncestorRow(source)?.DataContext as ServerAssetViewModel
                ?? GridAssets.SelectedItem as ServerAssetViewModel;
            if (asset == null)
                return;

            ConnectServer(asset, switchToWorkspace: false);
        }

        /// <summary>
        /// Refreshes the count and fills the inspector from the focused row: name, protocol and
        /// target, size boxes, expiry warning and last probe; with no focused row the placeholder
        /// shows.
        /// </summary>
        private void GridAssets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectionSummary();

            if (GridAssets.SelectedItem is ServerAssetViewModel asset)
            {
                PanelInspectorForm.Visibility = Visibility.Visible;
                InspectorPlaceholder.Visibility = Visibility.Collapsed;

                InspectorTxtName.Text = asset.Model.Name;
                // A blank protocol is shown and handled as RDP.
                _inspectorProtocol = string.IsNullOrWhiteSpace(asset.Model.Protocol) ? ProtocolKeys.Rdp : asset.Model.Protocol;
                InspectorTxtTarget.Text = $"{_inspectorProtocol} · {asset.Model.Host}:{asset.Model.Port}";
                ApplyInspectorProtocolVisibility();
                // Boxes fall back to 1920 × 1080 and to SshWindow defaults; ConnectServer reads
                // the RDP boxes as toolbar values, so the focused row's size feeds later connects.
                TxtWidth.Text = asset.Model.RdpWidth?.ToString() ?? "1920";
                TxtHeight.Text = asset.Model.RdpHeight?.ToString() ?? "1080";
                TxtSshWidth.Text = asset.Model.SshWindowWidth?.ToString() ?? SshWindow.DefaultWidth.ToString();
                TxtSshHeight.Text = asset.Model.SshWindowHeight?.ToString() ?? SshWindow.DefaultHeight.ToString();

                if (asset.Model.ExpiresOn.HasValue)
                {
                    var today = DateOnly.FromDateTime(DateTime.Today);
                    // Difference in calendar days from today. Example: expiry three days ago gives
                    // -3 and the expired text with 3; expiry in 7 days gives 7 and the days-left
                    // text; 8 or more gives the normal text.
                    int d = asset.Model.ExpiresOn.Value.DayNumber - today.DayNumber;
                    if (d < 0)
                    {
                        InspectorTxtExpiryWarning.Text = L10n.Format("Insp_Expired", -d);
                        InspectorTxtExpiryWarning.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CF222E"));
                    }
                    else if (d <= 7)
                    {
                        InspectorTxtExpiryWarning.Text = L10n.Format("Insp_DaysLeft", d);
                        InspectorTxtExpiryWarning.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9A6700"));
                    }
                    else
                    {
                        InspectorTxtExpiryWarning.Text = L10n.Format("Insp_Normal", d);
                        InspectorTxtExpiryWarning.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A7F37"));
                    }
                }
                else
                {
                    InspectorTxtExpiryWarning.Text = L10n["Insp_NotSet"];
                    InspectorTxtExpiryWarning.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A7F37"));
                }

                // Shows live latency text when the status is Latency, otherwise online or offline
                // from the stored result, with the probe time in local HH:mm:ss.
                if (asset.Model.LastProbeAt.HasValue)
                {
                    // Bottom source of detail panel tags: real latency/reachable/unreachable converted from the latest Tcp probe result
                    string latency = asset.StatusKind == AssetStatusKind.Latency
                        ? asset.StatusDisplay
                        : asset.Model.LastProbeReachable == true ? L10n["Insp_Online"] : L10n["Insp_Offline"];
                    InspectorTxtProbeDuration.Text = L10n.Format("Insp_ProbeAt", latency, asset.Model.LastProbeAt.Value.ToLocalTime().ToString("HH:mm:ss"));
                }
                else
                {
                    InspectorTxtProbeDuration.Text = L10n["Insp_NotProbed"];
                }
            }
            else
            {
                PanelInspectorForm.Visibility = Visibility.Collapsed;
                InspectorPlaceholder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// SSH shows the SSH size panel, VNC shows neither panel, and other protocols show the RDP
        /// panel.
        /// </summary>
        private void ApplyInspectorProtocolVisibility()
        {
            string protocol = _inspectorProtocol;
            bool isSsh = protocol.Equals(ProtocolKeys.Ssh, StringComparison.OrdinalIgnoreCase);
            bool isVnc = protocol.Equals(ProtocolKeys.Vnc, StringComparison.OrdinalIgnoreCase);
            PanelRdpResolution.Visibility = isSsh || isVnc ? Visibility.Collapsed : Visibility.Visible;
            PanelSshWindowSize.Visibility = isSsh ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Starts the idle timer only when protection is on; turning it off stops the timer without
        /// disposing it.
        /// </summary>
        private void StartProtectionIdleTimer()
        {
            if (!_protectionEnabled)
            {
                _protectionIdleTimer?.Stop();
                return;
            }

            // Checks every 5 seconds. Removing then adding the handler keeps one subscription when
            // this runs again after settings are saved.
            _protectionIdleTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _protectionIdleTimer.Tick -= OnProtectionIdleTick;
            _protectionIdleTimer.Tick += OnProtectionIdleTick;
            _protectionIdleTimer.Start();
        }

        /// <summary>
        /// Locks when input has been idle at least the configured minutes. Example: with 10
        /// minutes, locking happens at most about 5 seconds after the 10-minute mark.
        /// </summary>
        private void OnProtectionIdleTick(object? sender, EventArgs e)
        {
            if (_isLocked || !_protectionEnabled)
                return;

            // Don't lock while an owned dialog is visible. A standalone SSH or SFTP window does
            // not hold the lock off; EnterLock closes it.
            if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible && w is not (SshWindow or SftpWindow)))
                return;

            // A failed system call returns zero idle time, so that tick never locks.
            var idle = GetIdleDuration();
            if (idle >= TimeSpan.FromMinutes(_protectionIdleMinutes))
                EnterLock();
        }

        /// <summary>
        /// Win32 call returning the tick count of the last user input in this session.
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>
        /// Layout must match the native structure; cbSize has to be set before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        /// <summary>
        /// Idle time is the current tick minus the last-input tick, both as 32-bit milliseconds.
        /// </summary>
        private static TimeSpan GetIdleDuration()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info))
                return TimeSpan.Zero;

            // Environment.TickCount is a signed 32-bit value that wraps; casting to uint and
            // subtracting unchecked keeps the difference right across the wrap. Example: now 5,
            // last input 4294967290 → delta 11 ms.
            uint nowTick = unchecked((uint)Environment.TickCount);
            uint delta = unchecked(nowTick - info.dwTime);
            return TimeSpan.FromMilliseconds(delta);
        }

        /// <summary>
        /// Closes visible owned windows, resets the attempt counters, blurs the main areas and
        /// shows the overlay with the password box focused.
        /// </summary>
        private void EnterLock()
        {
            if (_isLocked)
                return;

            // Must close all visible child windows, otherwise they stay editable above the lock overlay
            foreach (var child in OwnedWindows.Cast<Window>().Where(x => x.IsVisible).ToList())
                child.Close();

            // Counters reset on each lock, so a new lock starts with five attempts for each of
            // password and recovery code.
            _unlockFailures = 0;
            _recoveryFailures = 0;
            _isLocked = true;
            ApplyLockBlur(true);
            GridLockOverlay.Visibility = Visibility.Visible;
            PwdUnlock.Clear();
            ResetRecoveryPanel();
            HideLockError();
            UpdateLockUiForFailures();
            PwdUnlock.Focus();
        }

        /// <summary>
        /// Hides the overlay, removes the blur and clears both input areas and counters so the next
        /// lock starts fresh.
        /// </summary>
        private void ExitLock()
        {
            _isLocked = false;
            GridLockOverlay.Visibility = Visibility.Collapsed;
            ApplyLockBlur(false);
            _unlockFailures = 0;
            _recoveryFailures = 0;
            PwdUnlock.Clear();
            ResetRecoveryPanel();
            HideLockError();
            UpdateLockUiForFailures();
        }

        private void HideLockError()
        {
            TxtLockError.Visibility = Visibility.Collapsed;
            TxtRecoveryError.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The same message is set on both the password and recovery panels, so it shows whichever
        /// panel is visible.
        /// </summary>
        private void ShowLockError(string message)
        {
            TxtLockError.Text = message;
            TxtLockError.Visibility = Visibility.Visible;
            TxtRecoveryError.Text = message;
            TxtRecoveryError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Radius 12 Gaussian blur on the nav, main area and right panel while locked; null removes
        /// it.
        /// </summary>
        private void ApplyLockBlur(bool locked)
        {
            var blur = locked ? new BlurEffect { Radius = 12, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance } : null;
            BorderLeftNav.Effect = blur;
            RootMain.Effect = blur;
            BorderRightPanel.Effect = blur;
        }

        /// <summary>
        /// Returns to the password panel and clears every recovery field.
        /// </summary>
        private void ResetRecoveryPanel()
        {
            PanelLockRecovery.Visibility = Visibility.Collapsed;
            PanelLockNormal.Visibility = Visibility.Visible;
            TxtRecoveryInput.Clear();
            PwdRecoveryNew.Clear();
            PwdRecoveryConfirm.Clear();
        }

        /// <summary>
        /// Enables the password inputs and Forgot button by failure counts and shows the data-wipe
        /// option only when both paths are used up and wiping is allowed.
        /// </summary>
        private void UpdateLockUiForFailures()
        {
            var data = _assetStore.Load();
            // Without both recovery salt and hash, recovery counts as already used up, so five
            // wrong passwords alone are enough to show the wipe option or its refusal text.
            bool hasRecoveryCode = !string.IsNullOrWhiteSpace(data.ProtectionRecoverySalt) &&
                !string.IsNullOrWhiteSpace(data.ProtectionRecoveryHash);

            bool passwordLockedOut = _unlockFailures >= MaxUnlockAttempts;
            bool recoveryLockedOut = _recoveryFailures >= MaxUnlockAttempts || !hasRecoveryCode;

            PwdUnlock.IsEnabled = !passwordLockedOut;
            BtnUnlock.IsEnabled = !passwordLockedOut;
            // Forgot stays enabled even without a recovery code; BtnForgot_Click then shows a
            // warning instead of the recovery panel.
            BtnForgot.IsEnabled = _recoveryFailures < MaxUnlockAttempts;

            // Exactly one of the wipe button or the "not allowed" text shows once both paths are
            // used up, chosen by the stored permission.
            bool canDestroy = passwordLockedOut && recoveryLockedOut && data.ProtectionAllowDataWipe;
            BtnDestroyData.Visibility = canDestroy ? Visibility.Visible : Visibility.Collapsed;
            TxtLockDestroyHint.Visibility = canDestroy ? Visibility.Visible : Visibility.Collapsed;
            TxtLockWipeNotAllowed.Visibility = passwordLockedOut && recoveryLockedOut && !data.ProtectionAllowDataWipe
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void BtnUnlock_Click(object sender, RoutedEventArgs e) => TryUnlock();

        /// <summary>
        /// Enter in the password box submits, and is marked handled so it does not reach other
        /// controls.
        /// </summary>
        private void PwdUnlock_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TryUnlock();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks the typed password against the stored salt and hash; a match also needs
        /// ProtectionEnabled in the store. Failures are counted and the remaining attempts
        /// reported.
        /// </summary>
        private void TryUnlock()
        {
            if (!_isLocked || _unlockFailures >= MaxUnlockAttempts)
                return;

            var data = _assetStore.Load();
            if (data.ProtectionEnabled && ProtectionHasher.Verify(PwdUnlock.Password, data.ProtectionSalt, data.ProtectionHash))
            {
                ExitLock();
                return;
            }

            // Example: after the third wrong password, 5 - 3 = 2 attempts are reported; the fifth
            // disables the box and shows the locked-out message.
            _unlockFailures++;
            PwdUnlock.Clear();
            UpdateLockUiForFailures();

            if (_unlockFailures >= MaxUnlockAttempts)
            {
                ShowLockError(L10n["Lock_PasswordLockedOut"]);
            }
            else
            {
                ShowLockError(L10n.Format("Lock_WrongPassword", MaxUnlockAttempts - _unlockFailures));
                PwdUnlock.Focus();
            }
        }

        /// <summary>
        /// Opens the recovery panel only when a recovery salt and hash are stored.
        /// </summary>
        private void BtnForgot_Click(object sender, RoutedEventArgs e)
        {
            var data = _assetStore.Load();
            if (string.IsNullOrWhiteSpace(data.ProtectionRecoverySalt) ||
                string.IsNullOrWhiteSpace(data.ProtectionRecoveryHash))
            {
                MessageBox.Show(this, L10n["Lock_RecoveryNoCode"], L10n["Msg_Tip"],
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            HideLockError();
            PanelLockNormal.Visibility = Visibility.Collapsed;
            PanelLockRecovery.Visibility = Visibility.Visible;
            TxtRecoveryInput.Clear();
            PwdRecoveryNew.Clear();
            PwdRecoveryConfirm.Clear();
            TxtRecoveryInput.Focus();
        }

        /// <summary>
        /// Going back keeps the failure counts; only the fields and errors are cleared.
        /// </summary>
        private void BtnRecoveryBack_Click(object sender, RoutedEventArgs e)
        {
            ResetRecoveryPanel();
            HideLockError();
            PwdUnlock.Focus();
        }

        private void BtnResetPassphrase_Click(object sender, RoutedEventArgs e) => TryResetPassphrase();

        /// <summary>
        /// Enter in the recovery code box tries the reset, same as the button.
        /// </summary>
        private void TxtRecoveryInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            TryResetPassphrase();
            e.Handled = true;
        }

        /// <summary>
        /// Verifies the recovery code first; a wrong code counts as a failure. A correct code then
        /// needs a new password of at least 4 characters after trimming that matches the
        /// confirmation.
        /// </summary>
        private void TryResetPassphrase()
        {
            if (!_isLocked)
                return;

            var data = _assetStore.Load();
            // Invalid new-password input after a correct code does not count as a failure and
            // keeps the panel open.
            if (!ProtectionHasher.VerifyRecovery(TxtRecoveryInput.Text,
                    data.ProtectionRecoverySalt, data.ProtectionRecoveryHash))
            {
                _recoveryFailures++;
                TxtRecoveryInput.Clear();
                UpdateLockUiForFailures();

                if (_recoveryFailures >= MaxUnlockAttempts)
                {
                    ResetRecoveryPanel();
                    ShowLockError(L10n["Lock_RecoveryLockedOut"]);
                }
                else
                {
                    ShowLockError(L10n.Format("Lock_RecoveryWrong", MaxUnlockAttempts - _recoveryFailures));
                    TxtRecoveryInput.Focus();
                }

                return;
            }

            string newPwd = PwdRecoveryNew.Password.Trim();
            if (newPwd.Length < 4)
            {
                ShowLockError(L10n["Lock_RecoveryPasswordRequired"]);
                return;
            }

            if (newPwd != PwdRecoveryConfirm.Password)
            {
                ShowLockError(L10n["Lock_RecoveryPasswordMismatch"]);
                return;
            }

            // Only the password pair is replaced; the recovery hash and the enabled flag stay as
            // stored.
            var (salt, hash) = ProtectionHasher.Create(newPwd);
            _assetStore.Save(data with { ProtectionSalt = salt, ProtectionHash = hash });
            ExitLock();
            MessageBox.Show(this, L10n["Lock_RecoverySuccess"], L10n["Msg_Tip"],
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// After a default-No confirmation, deletes the store file and shuts down with a restart
        /// flag set; a delete error is shown and the app keeps running.
        /// </summary>
        private void BtnDestroyData_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                this,
                L10n["Lock_DestroyConfirm"],
                L10n["Msg_Tip"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return;

            // Deleting removes assets, settings and protection hashes together, since all live in
            // that one file.
            try
            {
                if (File.Exists(_assetStore.FilePath))
                    File.Delete(_assetStore.FilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, L10n["Msg_Tip"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The flag is set before Shutdown so the application can read it while exiting.
            App.RestartOnExit = true;
            Application.Current.Shutdown();
        }
    }
}
