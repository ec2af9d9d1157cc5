using System.ComponentModel;

namespace MelmeVo.App.Localization;

/// <summary>
/// The current language's strings. Text is looked up on every call, so code reads it afresh after
/// a switch; PropertyChanged tells the view models to rebuild what they have already built.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    private IReadOnlyDictionary<string, string> _strings = Strings.En;

    public static Loc Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary> A key with no string is returned as it is, so a gap shows rather than hides. </summary>
    public static string S(string key) => Instance._strings.TryGetValue(key, out var text) ? text : key;

    internal void Use(string language)
    {
        _strings = language == LanguageManager.Chinese ? Strings.ZhHans : Strings.En;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
