/*
 * Keeps one shared instance holding the active UI language and serves translated strings by key.
 * Those strings come from a layered lookup of Chinese, then English, then the selected language.
 * Changing the language clears the cached lookup, rewrites the string entries in the WPF
 * application resources, and raises change notifications so both resource-based and indexer-based
 * bindings refresh. Initialize should run once the application exists, so its resources receive
 * the first language's strings without any change events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace OpenNodeDesk.Services;

/// <summary>
/// 轻量化多语言管理器：单例 + INotifyPropertyChanged。
/// 运行时注入 key->string 字典到 Application.Resources，支持 DynamicResource 与 this[key] 索引器两种刷新路径。
/// </summary>
public partial class LocalizationManager : INotifyPropertyChanged
{
    private static LocalizationManager? _instance;
    private AppLanguage _currentLanguage = AppLanguage.Zh;

    /// <summary>
    /// Created on first access; the private constructor keeps this the only instance.
    /// </summary>
    public static LocalizationManager Instance => _instance ??= new LocalizationManager();

    /// <summary>当前界面语言；变更时刷新资源并通知绑定。</summary>
    public AppLanguage CurrentLanguage
    {
        get => _currentLanguage;
        set
        {
            if (_currentLanguage == value) return;
            _currentLanguage = value;
            // The cached merge belongs to the old language and is cleared before ApplyLanguage
            // rebuilds it.
            _mergedCache = null;
            ApplyLanguage(_currentLanguage);
            OnPropertyChanged();
            // "Item[]" is the property name that tells bindings to the indexer to re-read every
            // key.
            OnPropertyChanged("Item[]");
            LanguageChanged?.Invoke(this, _currentLanguage);
        }
    }

    /// <summary>
    /// 支持的界面语言（含语言标识与本地名称）。
    /// 语言标识沿用常见 BCP47 命名（如 zh-Hans、pt-BR、zh-Hant）。
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> SupportedLanguages = new[]
    {
        new LanguageOption(AppLanguage.Zh,   "zh-Hans", "简体中文"),
        new LanguageOption(AppLanguage.ZhTw, "zh-Hant", "繁體中文"),
        new LanguageOption(AppLanguage.En,   "en",      "English"),
        new LanguageOption(AppLanguage.Ja,   "ja",      "日本語"),
        new LanguageOption(AppLanguage.Ko,   "ko",      "한국어"),
        new LanguageOption(AppLanguage.De,   "de",      "Deutsch"),
        new LanguageOption(AppLanguage.Fr,   "fr",      "Français"),
        new LanguageOption(AppLanguage.Es,   "es",      "Español"),
        new LanguageOption(AppLanguage.Ru,   "ru",      "Русский"),
        new LanguageOption(AppLanguage.PtBr, "pt-BR",   "Português"),
        new LanguageOption(AppLanguage.It,   "it",      "Italiano"),
        new LanguageOption(AppLanguage.Tr,   "tr",      "Türkçe"),
        new LanguageOption(AppLanguage.Vi,   "vi",      "Tiếng Việt"),
    };

    /// <summary>按语言标识（tag）解析为语言枚举；解析失败回退为中文。</summary>
    public static AppLanguage FromTag(string? tag)
    {
        // Matching ignores case, so "PT-br" resolves to PtBr; null, empty or unknown tags fall
        // through to Chinese.
        foreach (var option in SupportedLanguages)
            if (string.Equals(option.Tag, tag, StringComparison.OrdinalIgnoreCase))
                return option.Language;
        return AppLanguage.Zh;
    }

    /// <summary>获取某语言对应的语言标识（tag），如 zh-Hans。</summary>
    public static string TagOf(AppLanguage language) =>
        SupportedLanguages.FirstOrDefault(o => o.Language == language)?.Tag ?? "zh-Hans";

    /// <summary>获取某语言的本地名称（如 简体中文、English），用于标题栏展示。</summary>
    public static string NativeNameOf(AppLanguage language) =>
        SupportedLanguages.FirstOrDefault(o => o.Language == language)?.NativeName ?? "简体中文";

    /// <summary>
    /// Built on first use; maps each language to its key-to-text dictionary.
    /// </summary>
    private static Dictionary<AppLanguage, Dictionary<string, string>> AllStrings => _allStrings ??= new Dictionary<AppLanguage, Dictionary<string, string>>
    {
        [AppLanguage.Zh] = _zhStrings,
        [AppLanguage.ZhTw] = _zhTwStrings,
        [AppLanguage.En] = _enStrings,
        [AppLanguage.Ja] = _jaStrings,
        [AppLanguage.Ko] = _koStrings,
        [AppLanguage.De] = _deStrings,
        [AppLanguage.Fr] = _frStrings,
        [AppLanguage.Es] = _esStrings,
        [AppLanguage.Ru] = _ruStrings,
        [AppLanguage.PtBr] = _ptBrStrings,
        [AppLanguage.It] = _itStrings,
        [AppLanguage.Tr] = _trStrings,
        [AppLanguage.Vi] = _viStrings
    };
    private static Dictionary<AppLanguage, Dictionary<string, string>>? _allStrings;

    /// <summary>
    /// A language with no entry here falls back to the Chinese dictionary.
    /// </summary>
    private Dictionary<string, string> StringsFor(AppLanguage language)
        => AllStrings.TryGetValue(language, out var dict) ? dict : _zhStrings;

    /// <summary>
    /// 构建兜底字典：先以中文资源作为完整 key 索引，再用英文覆盖，最后用所选语言覆盖。
    /// </summary>
    private Dictionary<string, string>? _mergedCache;

    /// <summary>
    /// Later layers overwrite earlier ones. With Japanese selected, a key missing from Japanese but
    /// present in English yields English text. A key present only in Chinese yields Chinese text.
    /// </summary>
    private Dictionary<string, string> MergedStrings()
    {
        if (_mergedCache != null) return _mergedCache;
        // The Chinese dictionary is copied, so the overwrites below leave it unchanged.
        var merged = new Dictionary<string, string>(_zhStrings);
        foreach (var kv in _enStrings)
        {
            merged[kv.Key] = kv.Value;
        }
        foreach (var kv in StringsFor(_currentLanguage))
        {
            merged[kv.Key] = kv.Value;
        }
        return _mergedCache = merged;
    }

    /// <summary>按键获取当前语言字符串（支持动态绑定刷新）。</summary>
    public string this[string key]
    {
        get
        {
            // Null or empty keys are returned as given rather than looked up.
            if (string.IsNullOrEmpty(key)) return key;
            var merged = MergedStrings();
            // An unknown key returns the key itself, so missing translations show as their key
            // instead of failing.
            return merged.TryGetValue(key, out var value) ? value : key;
        }
    }

    public event EventHandler<AppLanguage>? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    private LocalizationManager() { }

    /// <summary>
    /// Sets the language directly, so no PropertyChanged or LanguageChanged events are raised.
    /// </summary>
    public void Initialize(AppLanguage defaultLanguage = AppLanguage.Zh)
    {
        _currentLanguage = defaultLanguage;
        _mergedCache = null;
        ApplyLanguage(defaultLanguage);
    }

    public void SetLanguage(AppLanguage language) => CurrentLanguage = language;

    /// <summary>获取资源字符串。</summary>
    public string GetString(string key) => this[key];

    /// <summary>格式化字符串。</summary>
    public string Format(string key, params object[] args)
    {
        try
        {
            // A template "{0} nodes" with args [3] gives "3 nodes". A template with "{1}" but only
            // one argument throws instead.
            return string.Format(this[key], args);
        }
        catch (FormatException)
        {
            // Malformed templates or too few arguments yield the unformatted text rather than an
            // exception.
            return this[key];
        }
    }

    private void ApplyLanguage(AppLanguage language)
    {
        var app = System.Windows.Application.Current;
        // Without a running WPF application there are no resources to update, so the method does
        // nothing.
        if (app is null) return;

        // Every language's keys are removed first, so a key that exists only in other languages
        // and is absent from the merged set does not keep an earlier value.
        foreach (var dict in AllStrings.Values)
        {
            foreach (var key in dict.Keys)
            {
                app.Resources.Remove(key);
            }
        }

        // Each merged entry is written under its key, which lets DynamicResource references pick
        // up the new text.
        foreach (var kv in MergedStrings())
        {
            app.Resources[kv.Key] = kv.Value;
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
