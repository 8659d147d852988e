namespace OpenNodeDesk.Services;

/// <summary>
/// The interface languages. Zh comes first, so a default value is Simplified Chinese, the
/// language LocalizationManager falls back to.
/// </summary>
public enum AppLanguage
{
    Zh,
    ZhTw,
    En,
    Ja,
    Ko,
    De,
    Fr,
    Es,
    Ru,
    PtBr,
    It,
    Tr,
    Vi
}
