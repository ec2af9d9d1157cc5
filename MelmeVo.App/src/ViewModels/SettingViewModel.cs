/*
 * Backs the settings screen: language switching, the auto-start and diagnostic-mode switches,
 * three diagnostic actions, and links to web pages. The CommunityToolkit source generators turn
 * the private fields into observable properties and the private methods into commands. Changing
 * language reloads the line, product and share catalogs in the background, then updates the
 * selected line to its newly localized name. The diagnostic commands share IsBusy, so one started
 * while another runs returns at once, and each reports its outcome in a dialog.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Controls;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

public partial class SettingViewModel : ObservableObject
{
    private readonly IAppLinks _links;
    private readonly LanguageManager _lang;
    private readonly IDiagnostics _diag;
    private readonly IConnectionManager _conn;
    private readonly ISelectedLineService _selected;
    private readonly ILineRepository _lines;
    private readonly IProductRepository _products;
    private readonly IShareRepository _share;
    private readonly INoticeService _notice;
    private readonly ILogger<SettingViewModel> _logger;

    public SettingViewModel(IAppLinks links, LanguageManager lang, IDiagnostics diag, IConnectionManager conn,
        ISelectedLineService selected, IMemberSession session, ILineRepository lines,
        IProductRepository products, IShareRepository share, INoticeService notice,
        ILogger<SettingViewModel> logger)
    {
        _links = links;
        _lang = lang;
        _diag = diag;
        _conn = conn;
        _selected = selected;
        _lines = lines;
        _products = products;
        _share = share;
        _notice = notice;
        _logger = logger;
        // Both switches start from the real current state (the auto-start setting and the
        // diagnostics service) rather than from a default value.
        _autoRun = AutoStart.IsEnabled();
        _diagnosticMode = diag.DiagnosticMode;

        var tier = session.Current?.Level;
        // A missing session or member gives a null tier, so IsMember is false; only Vip and Svip
        // count as members.
        IsMember = tier is MemberLevel.Vip or MemberLevel.Svip;
    }

    public bool IsMember { get; }

    public string CurrentLanguageCode => _lang.Current;
    /// <summary>
    /// Any code other than "zh-Hans" or "en" shows the English label.
    /// </summary>
    public string CurrentLanguageText =>
        _lang.Current switch
        {
            "zh-Hans" => Loc.S("lang_zh"),
            "en" => Loc.S("lang_en"),
            _ => Loc.S("lang_en")
        };

    [RelayCommand]
    private void SetLanguage(string code)
    {
        _logger.LogInformation("User action: set language -> {Code}", code);
        _lang.Set(code);
        // Both language properties are computed from _lang, so bindings are told about them by
        // hand after the change.
        OnPropertyChanged(nameof(CurrentLanguageCode));
        OnPropertyChanged(nameof(CurrentLanguageText));
        // Fire-and-forget: the refresh catches and logs its own exceptions, so the discarded task
        // never faults unobserved.
        _ = RefreshLocalizedCatalogsAsync();
    }

    private async Task RefreshLocalizedCatalogsAsync()
    {
        try
        {
            var language = _lang.Current;
            // All three reloads start at once with forceRefresh so cached, old-language data is
            // not reused; WhenAll waits for every one of them.
            var linesTask = _lines.GetLinesAsync(forceRefresh: true);
            var productsTask = _products.GetProductsAsync(forceRefresh: true);
            var shareTask = _share.GetShareAsync(forceRefresh: true);
            await Task.WhenAll(linesTask, productsTask, shareTask);
            // If the user switched language again while the reloads ran, these results belong to
            // the older language and are dropped.
            if (language != _lang.Current)
            {
                return;
            }

            var selectedLineId = _selected.LineId;
            // Runs only when a line is selected and the line fetch succeeded with data.
            if (selectedLineId is { } id && linesTask.Result is { IsSuccess: true, Data: { } catalog })
            {
                // The selected id is looked up among the Vip lines first, then the Svip lines.
                var refreshed = catalog.Vip.Concat(catalog.Svip).FirstOrDefault(l => l.Id == id);
                if (refreshed is not null && !string.Equals(refreshed.Name, _selected.Name, StringComparison.Ordinal))
                {
                    // Only the name is replaced; the icon and membership tier are passed back
                    // unchanged, and nothing is set when the name already matches.
                    _selected.Set(id, refreshed.Name, _selected.IconId, _selected.MembershipTier);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Refreshing localized catalogs after language change failed");
        }
    }

    // ---- 自启动 ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoRunSwitchImage))]
    private bool _autoRun;

    public string AutoRunSwitchImage => AutoRun ? "/Resources/switch_selected.png" : "/Resources/switch.png";

    [RelayCommand]
    private void ToggleAutoRun()
    {
        // The state is read back after writing, so AutoRun shows what actually took effect. For
        // example, target true but IsEnabled still false leaves the switch off and shows the
        // failure notice.
        var target = !AutoRun;
        AutoStart.SetEnabled(target);
        AutoRun = AutoStart.IsEnabled();
        _logger.LogInformation("User action: auto-start toggle target={Target} actual={Actual}", target, AutoRun);
        if (AutoRun == target)
        {
            _notice.Show(Loc.S(target ? "setting_autostart_on" : "setting_autostart_off"));
        }
        else
        {
            _notice.Show(Loc.S("setting_autostart_failed"));
        }
    }

    // ---- 诊断模式 ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiagnosticModeSwitchImage))]
    private bool _diagnosticMode;

    public string DiagnosticModeSwitchImage => DiagnosticMode ? "/Resources/switch_selected.png" : "/Resources/switch.png";

    [RelayCommand]
    private void ToggleDiagnosticMode()
    {
        // The property flips first so the switch image updates, then the new value is passed to
        // the diagnostics service.
        DiagnosticMode = !DiagnosticMode;
        _diag.SetDiagnosticMode(DiagnosticMode);
        if (DiagnosticMode)
        {
            AppDialog.Show(Loc.S("diag_mode_on_hint"), Loc.S("setting_diagnostics"), null);
        }
    }

    // ---- diagnostics menu ----
    [ObservableProperty]
    private bool _isBusy;

    [RelayCommand]
    private async Task RunConnectivityDiagnosis()
    {
        // Shared guard with the URL and export commands; the finally block clears it even when
        // diagnosis throws.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Prefers the line the connection is using and falls back to the selected line; both
            // may be null.
            var lineId = _conn.CurrentLineId ?? _selected.LineId;
            var report = await _diag.DiagnoseConnectivityAsync(lineId);
            AppDialog.Show(Loc.S(report.MessageKey), Loc.S("diag_run_title"), null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Manual connectivity diagnosis failed");
            AppDialog.Show(Loc.S("diag_failed"), Loc.S("diag_run_title"), null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DiagnoseUrl()
    {
        if (IsBusy)
        {
            return;
        }

        // The prompt comes before IsBusy is set, so cancelling or entering only whitespace leaves
        // the busy flag untouched.
        var url = AppDialog.Prompt(Loc.S("diag_url_prompt"), Loc.S("diag_url_title"), null);
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _diag.DiagnoseUrlAsync(url);
            AppDialog.Show(Loc.S(result.MessageKey), Loc.S("diag_url_title"), null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "URL diagnosis failed");
            AppDialog.Show(Loc.S("diag_failed"), Loc.S("diag_url_title"), null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportDiagnostics()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var path = await _diag.ExportDiagnosticBundleAsync();
            // The dialog returns true when the user picks the reveal button.
            var reveal = AppDialog.Confirm(string.Format(Loc.S("diag_export_done"), path),
                Loc.S("setting_diagnostics"), Loc.S("diag_reveal"), Loc.S("common_cancel"));
            if (reveal)
            {
                try
                {
                    // The /select argument makes Explorer open the folder with the exported file
                    // highlighted; a failure here is only logged, not shown as a dialog.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to reveal exported bundle");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Export diagnostic bundle failed");
            AppDialog.Show(Loc.S("diag_failed"), Loc.S("setting_diagnostics"), null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- 相关网址 ----
    [RelayCommand]
    private void OpenWebsite() => Browser.Open(_links.Website);

    [RelayCommand]
    private void OpenPrivacy() => Browser.Open(_links.Privacy);

    [RelayCommand]
    private void OpenAgreement() => Browser.Open(_links.Agreement);
}
