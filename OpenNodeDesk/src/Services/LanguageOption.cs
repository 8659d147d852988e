namespace OpenNodeDesk.Services;

/// <summary>
/// One entry of the language list: the language, the tag stored in assets.json (for example
/// zh-Hans or pt-BR) and the name the language gives itself, shown in the language menu.
/// </summary>
public sealed record LanguageOption(AppLanguage Language, string Tag, string NativeName);
