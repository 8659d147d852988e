/*
 * Wraps one ServerAsset for the asset list, exposing its fields for binding plus UI-only state:
 * selection, template name, reachability status, latency and an expiry flag. Most properties are
 * computed from Model or from the theme and localization singletons on each read and raise no
 * change events themselves, so whoever changes the model, the theme or the language must call the
 * matching Notify method. Status enters only through SetStatus, while the expiry flag is computed
 * in the constructor and again by UpdateExpiryStatus.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using OpenNodeDesk.Models;
using OpenNodeDesk.Services;

namespace OpenNodeDesk;

/// <summary>
/// 服务资产列表 UI 状态展示视图模型
/// </summary>
public class ServerAssetViewModel : INotifyPropertyChanged
{
    private bool _isSelected;
    private AssetStatusKind _statusKind;
    /// <summary>
    /// Shown only when the status kind is Latency; the other kinds ignore it.
    /// </summary>
    private int _latencyMs = 0;
    private bool _isExpiredOrNear;
    private string _templateName = "-"; // 绑定凭证模板名称

    /// <summary>
    /// Assigning a new model raises no events; NotifyAllChanged can refresh every binding
    /// afterwards.
    /// </summary>
    public ServerAsset Model { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    public Guid Id => Model.Id;
    public string Name => Model.Name;
    public string Host => Model.Host;
    public int Port => Model.Port;
    public string Protocol => Model.Protocol;
    public string Username => Model.Username;
    
    public string Group
    {
        get
        {
            // A null, empty or whitespace-only group is shown under the localized default group
            // name, which is why NotifyLanguageChanged re-raises Group.
            if (!string.IsNullOrWhiteSpace(Model.Group))
            {
                return Model.Group;
            }

            return LocalizationManager.Instance["Group_Default"];
        }
    }

    public string TemplateName
    {
        get => _templateName;
        set
        {
            if (_templateName != value)
            {
                _templateName = value;
                OnPropertyChanged(nameof(TemplateName));
            }
        }
    }
    
    public string Owner => Model.Owner;
    public DateOnly? ExpiresOn => Model.ExpiresOn;
    public bool IsFavorite => Model.IsFavorite;
    public DateTimeOffset? LastAccessedAt => Model.LastAccessedAt;

    public string CustomNote1 => Model.CustomNote1;
    public string CustomNote2 => Model.CustomNote2;
    public string CustomNote3 => Model.CustomNote3;
    public string CustomNote4 => Model.CustomNote4;

    /// <summary>
    /// Both the glyph and the brush read IsFavorite when bound, so NotifyFavoriteChanged must
    /// follow any change to the model's favorite flag for the star to update.
    /// </summary>
    public string FavoriteGlyph => Model.IsFavorite ? "★" : "☆";
    public Brush FavoriteBrush => new SolidColorBrush((Color)ColorConverter.ConvertFromString(Model.IsFavorite ? "#D4A72C" : "#8B949E"));

    public void NotifyFavoriteChanged()
    {
        OnPropertyChanged(nameof(FavoriteGlyph));
        OnPropertyChanged(nameof(FavoriteBrush));
    }

    // 格式化后的展示属性
    public string IpPortDisplay => $"{Model.Host}:{Model.Port}";

    /// <summary>
    /// Shows the date as year-month-day, or a dash when no expiry is set.
    /// </summary>
    public string ExpiresOnDisplay => Model.ExpiresOn.HasValue ? Model.ExpiresOn.Value.ToString("yyyy-MM-dd") : "-";

    public AssetStatusKind StatusKind => _statusKind;
    
    public string StatusDisplay
    {
        get
        {
            // Latency shows the stored number, so SetStatus(AssetStatusKind.Latency, 42) displays
            // 42ms; any kind not listed, including not probed, falls to the localized not-probed
            // text.
            return _statusKind switch
            {
                AssetStatusKind.Online =>LocalizationManager.Instance["Status_Online"],
                AssetStatusKind.Offline =>LocalizationManager.Instance["Status_Offline"],
                AssetStatusKind.Probing =>LocalizationManager.Instance["Status_Probing"],
                AssetStatusKind.Latency => $"{_latencyMs}ms",
                _ =>LocalizationManager.Instance["Status_NotProbed"]
            };
        }
    }

    /// <summary>
    /// The fields are updated before the four notifications so that each bound property reads the
    /// new kind and latency when it is queried again.
    /// </summary>
    public void SetStatus(AssetStatusKind kind, int latencyMs = 0)
    {
        _statusKind = kind;
        _latencyMs = latencyMs;
        OnPropertyChanged(nameof(StatusKind));
        OnPropertyChanged(nameof(StatusDisplay));
        OnPropertyChanged(nameof(StatusBadgeBackground));
        OnPropertyChanged(nameof(StatusBadgeForeground));
    }

    public Brush StatusBadgeBackground
    {
        get
        {
            // The theme is read on each get, so a theme switch reaches the badge only after
            // NotifyThemeChanged; Online and Latency share one color pair, and any other kind
            // falls through to the final pair.
            bool dark = ThemeManager.Instance.IsDark;
            if (_statusKind == AssetStatusKind.Online || _statusKind == AssetStatusKind.Latency)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#14532D" : "#E6F4EA"));
            }
            if (_statusKind == AssetStatusKind.Offline)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#7F1D1D" : "#FCE8E6"));
            }
            if (_statusKind == AssetStatusKind.Probing)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#78350F" : "#FEF7E0"));
            }
            
            // NotProbed typical color
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#374151" : "#F1F3F4"));
        }
    }

    public Brush StatusBadgeForeground
    {
        get
        {
            bool dark = ThemeManager.Instance.IsDark;
            if (_statusKind == AssetStatusKind.Online || _statusKind == AssetStatusKind.Latency)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#86EFAC" : "#137333"));
            }
            if (_statusKind == AssetStatusKind.Offline)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#FCA5A5" : "#C5221F"));
            }
            if (_statusKind == AssetStatusKind.Probing)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#FDE047" : "#B06000"));
            }
            
            // NotProbed typical color
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#E5E7EB" : "#5F6368"));
        }
    }

    public void NotifyThemeChanged()
    {
        OnPropertyChanged(nameof(StatusBadgeBackground));
        OnPropertyChanged(nameof(StatusBadgeForeground));
    }

    public void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(StatusDisplay));
        OnPropertyChanged(nameof(Group));
    }

    public void NotifyAllChanged()
    {
        // A null property name tells WPF bindings that all properties changed; passing null
        // explicitly also overrides CallerMemberName, which would otherwise insert this method's
        // name.
        OnPropertyChanged(null);
    }

    public bool IsExpiredOrNear
    {
        get => _isExpiredOrNear;
        set
        {
            if (_isExpiredOrNear != value)
            {
                _isExpiredOrNear = value;
                OnPropertyChanged(nameof(IsExpiredOrNear));
            }
        }
    }

    // 构造函数
    public ServerAssetViewModel(ServerAsset model)
    {
        Model = model;
        // Computed once here; it goes stale as days pass or when ExpiresOn changes, unless
        // UpdateExpiryStatus is called again.
        UpdateExpiryStatus();
    }

    public void UpdateExpiryStatus()
    {
        if (Model.ExpiresOn.HasValue)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // DayNumber counts days, so the difference is whole days: an expiry seven days after
            // today gives 7 and sets the flag, eight days gives 8 and clears it, and a past date
            // gives a negative number, which also sets it.
            var daysLeft = Model.ExpiresOn.Value.DayNumber - today.DayNumber;
            IsExpiredOrNear = daysLeft <= 7;
        }
        else
        {
            IsExpiredOrNear = false;
        }
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
