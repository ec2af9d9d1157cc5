using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using MelmeVo.Core.Timing;

namespace MelmeVo.App.ViewModels;

public partial class ShareViewModel : ObservableObject
{
    private readonly IShareRepository _share;
    private readonly ISettingsRepository _settings;
    private readonly INoticeService _notice;
    private readonly ILanguageState _language;

    private string _shareUrl;
    private string _loadedLanguage;

    /// <summary>
    /// A returning call yields the SAME task while one is in flight, so this page's refresh rides the initial fetch instead
    /// of spending the shared request budget a second time.
    /// </summary>
    private Task _loadTask;
    private readonly RecommendationStateCoordinator _recommendations;
    private readonly IRecommendationStore _recommendationStore;
    // One object per current session, null before login/validate: a lazy read or a response
    // issued while logged out has no owner and must not reference-compare equal to a later one.
    private readonly IMemberSession _session;

    private long _pageGeneration;
    /// <summary>
    /// The request sequence observed when this visit entered. A fresh answer is applied to the
    /// recommendation state only when it was accepted later than this (see FetchAsync).
    /// </summary>
    private long _sequenceAtEntry;
    public LoadState LoadState { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShareDescription))]
    private string _shareDescriptionText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRules))]
    private string _ruleText = string.Empty;

    [ObservableProperty]
    private string _shareCode = string.Empty;

    [ObservableProperty]
    private string _recommNumText = "0";

    [ObservableProperty]
    private string _recommHoursText = "0.0";

    [ObservableProperty]
    private ImageSource _qrImageSource;

    public ShareViewModel(
        IShareRepository share,
        ISettingsRepository settings,
        INoticeService notice,
        ILanguageState language,
        RecommendationStateCoordinator recommendations = null,
        IRecommendationStore recommendationStore = null,
        IMemberSession session = null)
    {
        _share = share;
        _settings = settings;
        _notice = notice;
        _language = language;
        _recommendations = recommendations;
        _recommendationStore = recommendationStore;
        _session = session;
        LoadState.Bind(FetchAsync);
    }

    private CancellationTokenSource _pageCancellation = new();

    public Task LoadAsync()
    {
        // Returning to Share while the first load is still awaiting must not spawn a
        // second GET /api/member/share - the shared budget counts it twice.
        if (_loadTask is { IsCompleted: false })
        {
            return _loadTask;
        }

        // Only after a finished leave: while a load is in flight, the SAME source must still govern
        // that in-flight work for the reuse check above.
        if (_pageCancellation.IsCancellationRequested)
        {
            // A source that was never cancelled is reused by the next visit.
            _pageCancellation = new CancellationTokenSource();
        }
        // The recommendation strip sits on this page too, and it must follow the one shared store:
        // the value here used to be a snapshot taken when the page was built, so an update that
        // arrived after that - from Login validation or the background poll - was invisible until
        // the member navigated somewhere and back.
        _sequenceAtEntry = RemoteRequestSequence.Current;
        if (_recommendationStore is not null)
        {
            // Removing before adding keeps exactly one subscription, however often LoadAsync runs
            // between leaves; a double handler would update the strip twice per change.
            _recommendationStore.RecommendationChanged -= RefreshRecommendation;
            _recommendationStore.RecommendationChanged += RefreshRecommendation;
        }
        // The store may have changed while the page was unsubscribed, so read it now.
        RefreshRecommendation();
        return _loadTask = EnterAsync();
    }

    private async Task EnterAsync()
    {
        try
        {
            // Show whatever is already cached at once, then refresh from the server.
            var cached = await _share.PeekAsync(_pageCancellation.Token);
            // Without a cached value, nothing is rendered until the server answers.
            if (cached is not null)
            {
                Render(cached);
                LoadState.ContentReady();
            }
            await LoadState.RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Leaving Share cancels only this page's two remote reads. The refresh sequence,
    /// the recommendation clock and the other pages are shared and deliberately untouched.
    /// </summary>
    public void Leave()
    {
        // Bumping the generation makes IsCurrent false for every fetch begun before this leave, so
        // a late answer is discarded even when it arrives after a new visit has entered.
        _pageGeneration++;
        _pageCancellation.Cancel();
        // Cleared so that the next LoadAsync starts a new EnterAsync instead of handing back this
        // cancelled one.
        _loadTask = null;
        if (_recommendationStore is not null)
        {
            _recommendationStore.RecommendationChanged -= RefreshRecommendation;
        }
    }

    private void RefreshRecommendation()
    {
        void Update()
        {
            var num = _recommendationStore?.Recommendation.Num ?? 0;
            // Invariant culture keeps the digits and decimal point independent of the UI language.
            RecommNumText = num.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Negative values clamp to 0. For example, 5400 seconds gives 1.5, 3600 gives 1 and
            // 5430 gives 1.5, because "0.#" keeps at most one decimal.
            RecommHoursText = (Math.Max(0, _settings.RecommendTime) / 3600m)
                .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // This callback can arrive from Login's IO-completion continuation, not the UI thread.
            // The bound properties must change on the UI thread, so dispatch explicitly instead of
            // depending on Login's ConfigureAwait(false).
            dispatcher.BeginInvoke(Update);
            return;
        }
        Update();
    }

    private async Task<int> FetchAsync(bool forceRefresh)
    {
        var page = _pageGeneration;
        // Before login this is null. A null session later still compares equal, so only a change
        // of Generation counts as a new session.
        var generation = _session?.Generation;
        var token = _pageCancellation.Token;
        string language;

        bool IsCurrent() =>
            page == _pageGeneration
            && generation == _session?.Generation
            && language == _language.Current
            && !token.IsCancellationRequested;

        bool IsSameSession() => generation == _session?.Generation;

        for (; ; )
        {
            language = _language.Current;
            var result = await _share.GetShareAsync(forceRefresh, token);
            // A retry after a language change must not be answered from the cache.
            forceRefresh = true;
            // If the language changed while awaiting, the answer belongs to the old language, so
            // the loop fetches again. It ends only when one fetch starts and finishes under the
            // same language, or when IsCurrent fails.
            if (language != _language.Current)
            {
                continue;
            }
            // An answer issued for a page the member has since left describes an observation that
            // has already been superseded by the next one, so it must not be allowed to change this
            // visit's state - in particular not to move the clock an earlier observation is
            // compared against.
            if (!IsCurrent())
            {
                throw new OperationCanceledException();
            }
            var d = result.IsSuccess ? result.Data : null;
            if (d is null)
            {
                throw new ApiFailure(ApiErrorText.For(result));
            }

            // Only a fresh answer accepted after this visit entered may update the shared
            // recommendation state; it is applied only while this visit and session are current.
            if (result.Source == CacheValueSource.Remote
                && result.RequestSequence > _sequenceAtEntry)
            {
                // Apply gets IsCurrent and IsSameSession as delegates rather than their present
                // values, so the checks can be evaluated again when the change is applied. A
                // persistence failure surfaces as AggregateException and becomes a notice instead
                // of failing the page load.
                try { _recommendations?.Apply(d.RecommNum, d.RecommIntervalSeconds, result.RequestSequence, IsCurrent, true, IsSameSession); }
                catch (AggregateException) { _notice.Show(Loc.S("persistence_error")); }
            }
            Render(d);
            RefreshRecommendation();
            _loadedLanguage = language;
            return 1;
        }
    }

    private void Render(ShareDetails d)
    {
        // Null becomes empty, so HasShareDescription and HasRules read false and the cards hide.
        ShareDescriptionText = d.Content ?? string.Empty;
        RuleText = d.Rule ?? string.Empty;
        // The QR code encodes the share URL.
        ShareCode = d.Code;
        _shareUrl = d.Url;
        QrImageSource = QrCode.Generate(d.Url);
    }

    // The view hides an empty description/rule card entirely instead of leaving a blank card.
    public bool HasShareDescription => !string.IsNullOrWhiteSpace(ShareDescriptionText);
    public bool HasRules => !string.IsNullOrWhiteSpace(RuleText);

    [RelayCommand]
    private void CopyShareLink()
    {
        // No URL exists until the first Render.
        if (string.IsNullOrEmpty(_shareUrl)) return;
        try
        {
            // The success notice appears only when SetText did not throw.
            Clipboard.SetText(_shareUrl);
            _notice.Show(Loc.S("share_copy_success"));
        }
        catch { /* clipboard busy - harmless */ }
    }
}
