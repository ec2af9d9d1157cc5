using CommunityToolkit.Mvvm.ComponentModel;

namespace MelmeVo.App.Services;

/// <summary>
/// A page's loading state around its bound fetch, which returns how many items it shows. An
/// ApiFailure becomes ErrorText; a cancelled load (the page was left) changes nothing.
/// </summary>
public partial class LoadState : ObservableObject
{
    private Func<bool, Task<int>>? _fetch;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasContent;
    [ObservableProperty] private string? _errorText;

    public void Bind(Func<bool, Task<int>> fetch) => _fetch = fetch;

    public Task LoadAsync() => RunAsync(false);

    public Task RefreshAsync() => RunAsync(true);

    /// <summary> Cached content is on screen before the fetch answers. </summary>
    public void ContentReady() => HasContent = true;

    private async Task RunAsync(bool forceRefresh)
    {
        if (_fetch is null) return;
        IsLoading = true;
        ErrorText = null;
        try
        {
            HasContent = await _fetch(forceRefresh) > 0;
        }
        catch (ApiFailure failure)
        {
            ErrorText = failure.UserText;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsLoading = false;
        }
    }
}
