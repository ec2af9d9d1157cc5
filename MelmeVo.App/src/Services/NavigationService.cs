namespace MelmeVo.App.Services;

/// <summary> Page keys go out as an event; the main window's view model resolves and shows the page. </summary>
public interface INavigationService
{
    event Action<string> Navigated;

    void NavigateTo(string key);
}

public sealed class NavigationService : INavigationService
{
    public event Action<string>? Navigated;

    public void NavigateTo(string key) => Navigated?.Invoke(key);
}
