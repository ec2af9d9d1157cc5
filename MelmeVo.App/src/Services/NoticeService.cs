namespace MelmeVo.App.Services;

/// <summary> Short notices from any view model; the main window shows them as toasts. </summary>
public interface INoticeService
{
    event Action<string> MessageRequested;

    void Show(string message);
}

public sealed class NoticeService : INoticeService
{
    public event Action<string>? MessageRequested;

    public void Show(string message) => MessageRequested?.Invoke(message);
}
