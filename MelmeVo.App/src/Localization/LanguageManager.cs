using MelmeVo.Core.Abstractions;

namespace MelmeVo.App.Localization;

/// <summary>
/// The UI speaks Simplified Chinese or English. The choice is kept in ILanguageState as a two-letter
/// code, which the share catalog also reads; any language other than Chinese shows English.
/// </summary>
public sealed class LanguageManager
{
    public const string Chinese = "zh-Hans";
    public const string English = "en";

    private readonly ILanguageState _state;

    public LanguageManager(ILanguageState state) => _state = state;

    public string Current => _state.Current == "zh" ? Chinese : English;

    public void Set(string code)
    {
        _state.Set(code == Chinese ? "zh" : "en");
        Apply();
    }

    public void Apply() => Loc.Instance.Use(Current);
}
