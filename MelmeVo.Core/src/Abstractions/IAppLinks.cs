/*
 * Exposes five link URLs, and Update sets them from a home, help and share URL.
 */
namespace MelmeVo.Core.Abstractions;

public interface IAppLinks
{
    string Website { get; }
    string Privacy { get; }
    string Agreement { get; }
    string Support { get; }
    string Share { get; }

    void Update(string menuHomeUrl, string menuHelpUrl, string shareUrl);
}
