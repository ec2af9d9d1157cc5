/*
 * Hosts the main window and keeps the app running in the system tray. Minimizing or closing only
 * hides the window. Only the tray menu's exit item sets _realExit before shutting the application
 * down, so that close is allowed to go through. Events from the notice, session, connection,
 * language, upgrade and clock services are moved onto the UI thread with Dispatcher.Invoke before
 * they touch any control. The upgrade and clock overlays are applied once at construction and
 * again on each change, and either one pulls the window back out of the tray when it appears.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using MelmeVo.App.Services;
using MelmeVo.App.ViewModels;
using MelmeVo.Core.Abstractions;
using H.NotifyIcon;

namespace MelmeVo.App.Views;

/// <summary>
/// 主窗口（MainWindow.xaml 的代码后置）。
///
/// 当前包含托盘行为：
///   • 最小化 / 关闭按钮 → 隐藏到系统托盘（程序保持运行）。
///   • 托盘图标显示当前连接状态（悬浮 tooltip）并提供：显示 / 退出。
///   • 真正退出由托盘菜单「退出」或窗口 Closing 时 _realExit==true 触发。
///
/// 另含强制升级遮罩与系统时间校验遮罩。
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _vm;
    private readonly IMemberSession _session;
    private readonly IConnectionManager _conn;
    private readonly UpgradeCoordinator _upgrade;
    private readonly INoticeService _notice;
    private readonly IClockGuardState _clockGuard;

    /// <summary>
    /// The tray icon and its two menu items are kept in fields so RefreshTrayTexts can relabel them
    /// after a language switch.
    /// </summary>
    private TaskbarIcon? _tray;
    private System.Windows.Controls.MenuItem? _trayShowItem;
    private System.Windows.Controls.MenuItem? _trayExitItem;
    /// <summary>
    /// Set only by the tray exit item; while it is false, every Closing is cancelled and turned
    /// into a hide.
    /// </summary>
    private bool _realExit;
    /// <summary>
    /// Limits the "minimized to tray" balloon to the first hide of this window instance.
    /// </summary>
    private bool _trayHintShown;

    public MainWindow(MainWindowViewModel vm, IMemberSession session, IConnectionManager conn,
        UpgradeCoordinator upgrade, INoticeService notice, IClockGuardState clockGuard)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;
        _session = session;
        _conn = conn;
        _upgrade = upgrade;
        _notice = notice;
        _clockGuard = clockGuard;

        // 通知消息 → 顶层 Toast 提示
        _notice.MessageRequested += OnNoticeRequested;

        // 会话被强制下线 → 提示“登录已失效”。
        _session.ForceLogoutRequested += OnForceLogout;

        // The first tooltip is built from _conn.State at this moment; later changes arrive through
        // OnConnStateChanged.
        SetupTray();

        _conn.StateChanged += OnConnStateChanged;

        // 语言运行时热切换：跟随当前语言刷新托盘菜单 / tooltip。
        MelmeVo.App.Localization.Loc.Instance.PropertyChanged += OnLanguageChanged;

        // 强制升级 → 显示遮罩并阻止使用
        _upgrade.ForceBlockChanged += OnUpgradeBlockChanged;
        // Applied once here because a block already in effect raised no event that this window
        // could have received.
        ApplyUpgradeBlock();

        // 系统时间异常 → 显示时间校验遮罩
        _clockGuard.Changed += OnClockGuardChanged;
        ApplyClockGuard();

        Closing += OnClosing;
        // Detaches from the injected services and the Loc singleton, whose events would otherwise
        // keep referencing the closed window, and disposes the tray icon so it leaves the
        // notification area.
        Closed += (_, _) =>
        {
            _conn.StateChanged -= OnConnStateChanged;
            MelmeVo.App.Localization.Loc.Instance.PropertyChanged -= OnLanguageChanged;
            _upgrade.ForceBlockChanged -= OnUpgradeBlockChanged;
            _clockGuard.Changed -= OnClockGuardChanged;
            _notice.MessageRequested -= OnNoticeRequested;
            ToastLayer.Dismiss();
            _session.ForceLogoutRequested -= OnForceLogout;
            _tray?.Dispose();
        };
    }

    private void OnForceLogout()
    {
        // Dispatcher.Invoke runs the work on the window's UI thread and blocks the caller until it
        // finishes, so these handlers work whichever thread raises the event.
        Dispatcher.Invoke(() => MelmeVo.App.Controls.AppDialog.Show(
            MelmeVo.App.Localization.Loc.S("msg_force_logout"),
            MelmeVo.App.Localization.Loc.S("common_tip"),
            null));
    }

    private void OnNoticeRequested(string msg)
    {
        Dispatcher.Invoke(() => ToastLayer.Show(msg));
    }

    // ---------------------------------------------------------------- 强制升级

    private void OnUpgradeBlockChanged()
    {
        Dispatcher.Invoke(ApplyUpgradeBlock);
    }

    private void ApplyUpgradeBlock()
    {
        // This only ever shows the overlay. When not blocked it returns without touching it, so an
        // overlay already shown stays up. A null BlockTips is shown as empty text.
        if (!_upgrade.IsForceBlocked) return;
        UpgradeOverlayTips.Text = _upgrade.BlockTips ?? string.Empty;
        UpgradeOverlay.Visibility = Visibility.Visible;
        // Brings the window out of the tray so the block is visible even if the window was hidden.
        RestoreFromTray();
    }

    private void OnUpgradeGoClick(object sender, MouseButtonEventArgs e)
    {
        _upgrade.OpenDownload();
    }

    // ---------------------------------------------------------------- 时间校验

    private void OnClockGuardChanged()
    {
        Dispatcher.Invoke(ApplyClockGuard);
    }

    private void ApplyClockGuard()
    {
        // Unlike the upgrade overlay, this one is hidden again once the clock is no longer off.
        if (_clockGuard.IsClockOff)
        {
            ClockGuardOverlay.Visibility = Visibility.Visible;
            RestoreFromTray();
            return;
        }
        ClockGuardOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnClockCalibrateClick(object sender, MouseButtonEventArgs e)
    {
        // The ms-settings URI opens the Windows date and time settings page.
        Browser.Open("ms-settings:dateandtime");
    }

    private async void OnClockRetryClick(object sender, MouseButtonEventArgs e)
    {
        await _vm.RetryClockGuardAsync();
    }

    // ---------------------------------------------------------------- 托盘

    /// <summary>语言切换 → 刷新托盘静态文本（菜单项 + tooltip）。</summary>
    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Runs for any Loc property change; the property name is not checked.
        Dispatcher.Invoke(RefreshTrayTexts);
    }

    /// <summary>以代码创建 NotifyIcon（自己挂菜单与双击事件）。</summary>
    private void SetupTray()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        _trayShowItem = new System.Windows.Controls.MenuItem { Header = MelmeVo.App.Localization.Loc.S("tray_show") };
        _trayShowItem.Click += (_, _) => RestoreFromTray();
        _trayExitItem = new System.Windows.Controls.MenuItem { Header = MelmeVo.App.Localization.Loc.S("tray_exit") };
        // _realExit must be set before Shutdown so OnClosing does not cancel the close and hide
        // the window instead.
        _trayExitItem.Click += (_, _) => { _realExit = true; System.Windows.Application.Current.Shutdown(); };
        menu.Items.Add(_trayShowItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(_trayExitItem);

        _tray = new TaskbarIcon
        {
            ToolTipText = TrayTooltip(_conn.State),
            ContextMenu = menu,
        };
        // 图标：以 pack URI 加载程序资源。
        try
        {
            // If loading fails, the icon is simply left without an image.
            _tray.IconSource = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Resources/melmevoWin1.ico"));
        }
        catch { /* 加载失败则托盘无图标，仅不可见 */ }
        _tray.TrayMouseDoubleClick += (_, _) => RestoreFromTray();
        // The TaskbarIcon is created in code rather than placed in XAML, so ForceCreate is called
        // to put it in the tray.
        _tray.ForceCreate(enablesEfficiencyMode: true);
    }

    /// <summary>连接状态变化 → 更新托盘 tooltip（用户可见状态，便于后台查看）。</summary>
    private void OnConnStateChanged(ConnectionState s)
    {
        Dispatcher.Invoke(() =>
        {
            if (_tray is not null) _tray.ToolTipText = TrayTooltip(s);
        });
    }

    /// <summary>状态 → 文案（用户视角：能否上网），共用连接 SSOT 的 <see cref="ConnectionState"/>。</summary>
    private static string TrayTooltip(ConnectionState s)
    {
        // Disconnected and any unlisted state fall to the default arm. For example, Error maps to
        // the home_status_failed text.
        var status = s switch
        {
            ConnectionState.Connected     => MelmeVo.App.Localization.Loc.S("home_status_connected"),
            ConnectionState.Connecting    => MelmeVo.App.Localization.Loc.S("home_status_connecting"),
            ConnectionState.Disconnecting => MelmeVo.App.Localization.Loc.S("home_status_disconnecting"),
            ConnectionState.Error         => MelmeVo.App.Localization.Loc.S("home_status_failed"),
            _                             => MelmeVo.App.Localization.Loc.S("home_status_disconnected"),
        };
        // For Connected this gives "MelmeVo — " followed by the localized connected text.
        return $"MelmeVo — {status}";
    }

    /// <summary>语言切到时更新托盘菜单文本 + 当前 tooltip 的连接状态词。</summary>
    private void RefreshTrayTexts()
    {
        if (_trayShowItem is not null) _trayShowItem.Header = MelmeVo.App.Localization.Loc.S("tray_show");
        if (_trayExitItem is not null) _trayExitItem.Header = MelmeVo.App.Localization.Loc.S("tray_exit");
        // Rebuilt from the live _conn.State, so the status word switches language too.
        if (_tray is not null) _tray.ToolTipText = TrayTooltip(_conn.State);
    }

    private void HideToTray()
    {
        Hide();
        // The flag is set before the try block, so a failing notification is not retried on later
        // hides.
        if (!_trayHintShown)
        {
            _trayHintShown = true;
            try
            {
                _tray?.ShowNotification(
                    "MelmeVo",
                    MelmeVo.App.Localization.Loc.S("tray_minimized_hint"),
                    H.NotifyIcon.Core.NotificationIcon.None);
            }
            catch { /* 托盘可能已禁用，忽略 */ }
        }
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        // Toggling Topmost on and off raises the window above others without leaving it pinned on
        // top.
        Topmost = false;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_realExit) return;
        e.Cancel = true;
        HideToTray();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws if the button is no longer down by the time it runs; the exception
            // is swallowed.
            try { DragMove(); } catch { /* noop */ }
        }
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        HideToTray();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Close passes through OnClosing, which hides the window to the tray unless _realExit is
        // set.
        Close();
    }
}
