/*
 * Holds the current app language; Set takes a two-letter code.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary>应用语言单一事实源。</summary>
public interface ILanguageState
{
    string Current { get; }
    void Set(string twoLetterCode);
}
