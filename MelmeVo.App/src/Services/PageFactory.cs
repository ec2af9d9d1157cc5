using MelmeVo.App.Views.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVo.App.Services;

public interface IPageFactory
{
    object Resolve(string key);
}

/// <summary>
/// Pages come from the container, so each gets its view model injected; a key with no page yet
/// shows a placeholder titled with the key.
/// </summary>
public sealed class PageFactory : IPageFactory
{
    private readonly IServiceProvider _services;

    public PageFactory(IServiceProvider services) => _services = services;

    public object Resolve(string key) => key switch
    {
        "home" => _services.GetRequiredService<HomePage>(),
        "subscription" => _services.GetRequiredService<SubscriptionPage>(),
        "line" => _services.GetRequiredService<LinePage>(),
        "share" => _services.GetRequiredService<SharePage>(),
        "settings" => _services.GetRequiredService<SettingPage>(),
        "account" => _services.GetRequiredService<AccountPage>(),
        "login" => _services.GetRequiredService<LoginPage>(),
        "register" => _services.GetRequiredService<RegisterPage>(),
        "changePassword" => _services.GetRequiredService<ChangePasswordPage>(),
        "deleteAccount" => _services.GetRequiredService<DeleteAccountPage>(),
        _ => new PlaceholderPage { Title = key },
    };
}
