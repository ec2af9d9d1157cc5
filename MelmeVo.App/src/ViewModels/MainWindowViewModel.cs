/*
 * Backs the main window: it holds the current page and the menu's selection state, and fills the
 * account header from the member session. Navigation goes one way. Commands call the navigation
 * service, and its Navigated event drives OnNavigated, which updates the selection and resolves
 * the page through the page factory. Session changes and forced logouts come in as events and are
 * marshalled to the UI thread before they touch bound properties. A change of UI language re-runs
 * the account and version text so that localized strings refresh.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly IPageFactory _pages;
    private readonly INavigationService _nav;
    private readonly IMemberSession _session;
    private readonly IAppLinks _links;
    private readonly IAppBootstrap _bootstrap;
    private readonly IClockGuardState _clockGuard;
    private readonly INoticeService _notice;
    private readonly ILogger<MainWindowViewModel> _logger;

    /// <summary>
    /// Starts out null despite the null-forgiving initializer, and the early-return guard in
    /// OnNavigated relies on that so the first navigation always resolves a page.
    /// </summary>
    [ObservableProperty] private object _currentView = null!;
    [ObservableProperty] private string _selectedKey = "home";
    [ObservableProperty] private bool _isAccountSelected;
    [ObservableProperty] private bool _isLoggedIn;
    [ObservableProperty] private string _accountAvatarImage = "/Resources/menu_avatar.png";
    [ObservableProperty] private string _accountName = Loc.S("account_login_register");
    [ObservableProperty] private string? _accountBadgeImage;
    [ObservableProperty] private bool _accountBadgeVisible;
    /// <summary>
    /// Computed once when the view model is built, and recomputed whenever the UI language changes.
    /// </summary>
    [ObservableProperty] private string _version = VersionText();

    public ObservableCollection<MenuItemViewModel> MenuItems { get; } = new(new[]
    {
        new MenuItemViewModel("home", "nav_home", "/Resources/menu_home.png", "/Resources/menu_home_selected.png"),
        new MenuItemViewModel("subscription", "nav_upgrade", "/Resources/menu_vip.png", "/Resources/menu_vip_selected.png"),
        new MenuItemViewModel("line", "nav_line", "/Resources/menu_line.png", "/Resources/menu_line_selected.png"),
        new MenuItemViewModel("share", "nav_share", "/Resources/menu_gift.png", "/Resources/menu_gift_selected.png"),
        new MenuItemViewModel("support", "nav_support", "/Resources/menu_service.png", "/Resources/menu_service_selected.png"),
        new MenuItemViewModel("settings", "nav_setting", "/Resources/menu_setting.png", "/Resources/menu_setting_selected.png"),
    });

    public MainWindowViewModel(IPageFactory pages, INavigationService nav, IMemberSession session,
        IAppLinks links, IAppBootstrap bootstrap, IClockGuardState clockGuard,
        INoticeService notice, ILogger<MainWindowViewModel> logger)
    {
        _pages = pages; _nav = nav; _session = session; _links = links;
        _bootstrap = bootstrap; _clockGuard = clockGuard; _notice = notice;
        _logger = logger;
        _nav.Navigated += OnNavigated;
        // Session events may arrive off the UI thread, so both handlers go through Dispatch before
        // they change bound state.
        _session.Changed += m => Dispatch(() => OnMemberChanged(m));
        _session.ForceLogoutRequested += () => Dispatch(() => _nav.NavigateTo("login"));
        Loc.Instance.PropertyChanged += (_, _) =>
        {
            // Re-running OnMemberChanged rebuilds the localized account name and expiry prefix in
            // the new language.
            OnMemberChanged(_session.Current);
            Version = VersionText();
        };
        // Sets the account header for whoever is already signed in, because Changed only fires on
        // later changes.
        OnMemberChanged(_session.Current);
        _nav.NavigateTo("home");
    }

    [RelayCommand]
    private void Navigate(string key)
    {
        // Support opens an external browser page and never calls NavigateTo.
        if (key == "support") { Browser.Open(_links.Support); return; }
        _nav.NavigateTo(key);
    }

    /// <summary>
    /// The account button goes to the account page when signed in and to the login page otherwise.
    /// </summary>
    [RelayCommand]
    private void Account() => _nav.NavigateTo(IsLoggedIn ? "account" : "login");

    private static void Dispatch(Action action)
    {
        // Runs the action inline when there is no WPF application or the caller is already on the
        // UI thread; otherwise it queues it with BeginInvoke and returns without waiting.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    private void OnNavigated(string key)
    {
        // Skips re-resolving when the same key is navigated to again, unless no page has been
        // shown yet.
        if (key == SelectedKey && CurrentView != null) return;
        SelectedKey = key;
        // Account-related keys such as "login" or "changePassword" match no menu item, so no menu
        // entry is highlighted while they show; IsAccountSelected lets the account button take the
        // highlight instead.
        IsAccountSelected = Array.IndexOf(AccountKeys, key) >= 0;
        foreach (var item in MenuItems) item.IsSelected = item.Key == key;
        CurrentView = _pages.Resolve(key);
        _logger.LogInformation("Navigate -> {Key}", key);
    }

    public async Task RetryClockGuardAsync()
    {
        // Captures the guard's version so that a successful configuration refresh can be told
        // apart from a silent failure.
        var before = _clockGuard.Version;
        try { await _bootstrap.InitAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Clock guard retry: conf refresh threw"); }
        // A notice appears only when the version did not move and the clock is still flagged off.
        // If the version was 3 before and is still 3 while IsClockOff is true, the user sees the
        // retry-failed message. A bumped version produces no notice.
        if (_clockGuard.Version == before && _clockGuard.IsClockOff)
        {
            _logger.LogInformation("Clock guard retry: conf not refreshed (offline?), version unchanged");
            _notice.Show(Loc.S("clock_off_retry_failed"));
        }
    }

    private void OnMemberChanged(Core.Models.MemberInfo? m)
    {
        // A null member is treated as signed out.
        IsLoggedIn = m?.IsLoggedIn ?? false;
        if (IsLoggedIn)
        {
            AccountAvatarImage = "/Resources/menu_logo.png";
            // Only Vip and Svip members see an expiry line, and a missing ExpireTime shows as
            // "--".
            AccountName = m!.Level is MemberLevel.Vip or MemberLevel.Svip
                ? Loc.S("account_expire_prefix") + (m.ExpireTime is { } expire ? $"{expire:yyyy-MM-dd HH:mm:ss}" : "--")
                : Loc.S("account_normal_user");
            // Only Vip and Svip get a badge image; every other level clears it to null.
            AccountBadgeImage = m!.Level switch
            {
                MemberLevel.Vip => "/Resources/badge_vip.png",
                MemberLevel.Svip => "/Resources/badge_svip.png",
                _ => null,
            };
            AccountBadgeVisible = m!.Level is MemberLevel.Vip or MemberLevel.Svip;
        }
        else
        {
            AccountAvatarImage = "/Resources/menu_avatar.png";
            AccountName = Loc.S("account_login_register");
            AccountBadgeImage = null;
            AccountBadgeVisible = false;
        }
    }

    private static string VersionText()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        var prefix = Loc.S("version_prefix");
        return v != null ? $"{prefix} {v.Major}.{v.Minor}.{v.Build}" : prefix;
    }

    /// <summary>
    /// Keys whose pages belong to the account area rather than the side menu.
    /// </summary>
    private static readonly string[] AccountKeys = { "account", "login", "register", "changePassword", "deleteAccount" };
}

public partial class MenuItemViewModel : ObservableObject
{
    public string Key { get; }
    public string TitleKey { get; }
    public string Icon { get; }
    public string IconSelected { get; }

    // localized label, recomputed when the UI language changes
    public string Title => Loc.S(TitleKey);
    // IsSelected flip must re-bind the icon even though it's a computed property
    // whose only source is another property (source-gen won't infer it).
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CurrentIcon))] private bool _isSelected;
    /// <summary>
    /// Chooses between the two icon paths that the constructor receives.
    /// </summary>
    public string CurrentIcon => IsSelected ? IconSelected : Icon;

    public MenuItemViewModel(string key, string titleKey, string icon, string iconSelected)
    {
        Key = key; TitleKey = titleKey; Icon = icon; IconSelected = iconSelected;
        // Raises a change for Title on every localization change so the label re-reads its string.
        Loc.Instance.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Title));
    }
}
