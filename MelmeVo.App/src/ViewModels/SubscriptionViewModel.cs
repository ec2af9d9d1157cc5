/*
 * Backs the subscription page: it loads the product catalog, shows either the VIP or the SVIP list
 * as selectable cards, and walks a logged-in user through purchase. LoadState drives FetchAsync;
 * cached data is shown first, and a refresh then replaces it. The session Generation is captured
 * before each awaited step or dialog and rechecked after it, so a logout or account switch in
 * between abandons the work. After the payment page opens, referral bookkeeping runs, followed by
 * a member and catalog refresh.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using MelmeVo.Core.Timing;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

/// <summary>主窗口"订阅"页：VIP/SVIP 产品列表 + 购买（升级为打开支付网址）。</summary>
public partial class SubscriptionViewModel : ObservableObject
{
    private readonly IProductRepository _products;
    private readonly IMemberSession _session;
    private readonly INavigationService _nav;
    private readonly INoticeService _notice;
    private readonly ICatalogRefreshService _catalogRefresh;
    private ProductCatalog? _catalog;
    private readonly ReferralPromotionService? _referrals;
    private readonly IPurchaseInteraction _interaction;
    /// <summary>
    /// Cancelled by Leave and replaced by LoadAsync on the next visit, so results that arrive after
    /// the user leaves are discarded.
    /// </summary>
    private CancellationTokenSource _pageCancellation = new();

    public ObservableCollection<ProductCardViewModel> ProductCards { get; } = new();
    public LoadState LoadState { get; } = new();

    public SubscriptionViewModel(IProductRepository products, IMemberSession session, INavigationService nav, INoticeService notice, ICatalogRefreshService catalogRefresh,
        ReferralPromotionService? referrals = null,
        IPurchaseInteraction? interaction = null)
    {
        _products = products; _session = session; _nav = nav; _notice = notice;
        _catalogRefresh = catalogRefresh;
        _referrals = referrals;
        _interaction = interaction ?? new PurchaseInteraction();
        LoadState.Bind(FetchAsync);
    }

    private async Task<int> FetchAsync(bool forceRefresh)
    {
        var generation = _session.Generation;
        var cancellationToken = _pageCancellation.Token;
        var r = await _products.GetProductsAsync(forceRefresh, cancellationToken);
        // Throwing OperationCanceledException instead of applying the result keeps data from
        // another session or an abandoned visit off the page.
        if (generation != _session.Generation || cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException();
        }

        if (!r.IsSuccess || r.Data == null) throw new ApiFailure(ApiErrorText.For(r));
        _catalog = r.Data;
        // A stale fallback is still shown, but with a notice that loading failed.
        if (r.Source == CacheValueSource.StaleFallback)
            _notice.Show(Loc.S("subscription_load_failed"));
        RefreshCards();
        // The count covers both tiers, not only the visible list: 3 VIP and 2 SVIP products give
        // 5.
        return _catalog.Vip.Count + _catalog.Svip.Count;
    }

    /// <summary>打开页面：缓存命中立即呈现，再后台校验；连续网络失败保留上一份成功产品列表。</summary>
    public async Task LoadAsync()
    {
        // A token cancelled by Leave stays cancelled, so a new source is needed before any request
        // can run.
        if (_pageCancellation.IsCancellationRequested)
        {
            _pageCancellation = new CancellationTokenSource();
        }

        try
        {
            var cached = await _products.PeekAsync(_pageCancellation.Token);
            if (cached != null)
            {
                _catalog = cached;
                RefreshCards();
                LoadState.ContentReady();
            }

            // Runs FetchAsync through LoadState; cancellation from Leave or from a session change
            // is swallowed below.
            await LoadState.RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>离开页面时取消飞行中的隐藏请求；订阅结果不缓存。</summary>
    public void Leave() => _pageCancellation.Cancel();
    /// <summary>切换 VIP 优惠。</summary>
    public void SwitchToVip() { IsVipSelected = true; IsSvipSelected = false; RefreshCards(); }
    /// <summary>切换 SVIP 优惠。</summary>
    public void SwitchToSvip() { IsVipSelected = false; IsSvipSelected = true; RefreshCards(); }

    /// <summary>全局唯一选中产品卡，仅由方框按钮触发。</summary>
    public void Select(ProductCardViewModel card)
    {
        foreach (var c in ProductCards) c.IsSelected = (c == card);
    }

    [ObservableProperty] private bool _isVipSelected = true;
    [ObservableProperty] private bool _isSvipSelected;

    [RelayCommand]
    private async Task Purchase()
    {
        if (!_session.IsLoggedIn)
        {
            if (_interaction.Confirm(
                Loc.S("subscription_login_required"),
                Loc.S("common_tip"),
                Loc.S("dialog_login"),
                Loc.S("common_cancel")))
                _nav.NavigateTo("login");
            return;
        }
        var sel = ProductCards.FirstOrDefault(c => c.IsSelected);
        if (sel == null) { _notice.Show(Loc.S("subscription_err_no_product")); return; }
        var generation = _session.Generation;
        // IsLoggedIn was checked above, so Current is expected to be set. Its fields are copied
        // into a new object, so later replacements of Current do not alter this snapshot.
        var member = _session.Current!;
        var referralIdentity = new MemberInfo
        {
            Token = member.Token,
            Username = member.Username,
            Level = member.Level,
            StartTime = member.StartTime,
            ExpireTime = member.ExpireTime
        };

        // When the card has Tips, the user must confirm them and the card must be enabled; a card
        // without Tips skips this step.
        if (!string.IsNullOrWhiteSpace(sel?.Tips)
            && (!_interaction.Confirm(sel.Tips, "MelmeVo", Loc.S("common_ok"), Loc.S("common_cancel"))
                || !sel.Enabled))
        {
            return;
        }

        if (generation != _session.Generation) return;
        if (!_interaction.Confirm(
            Loc.S("subscription_confirm_message"),
            Loc.S("subscription_confirm_title"),
            Loc.S("subscription_purchase"),
            Loc.S("common_cancel")))
        {
            return;
        }
        // Besides the generation, the token must still match the snapshot, since the confirmation
        // dialog can stay open while the session changes.
        if (generation != _session.Generation || referralIdentity.Token != _session.Current?.Token) return;
        // StartTime is read again from the current session right before the payment page opens.
        referralIdentity.StartTime = _session.Current?.StartTime;

        if (!OpenPayUrl(sel!)) return;
        try
        {
            // If recording the opened payment throws, the flow stops with a persistence notice and
            // no refresh runs.
            _referrals?.OpenedPayment(referralIdentity);
        }
        catch (Exception)
        {
            _notice.Show(Loc.S("persistence_error"));
            return;
        }

        var paymentConfirmed = _interaction.Confirm(
            Loc.S("subscription_payment_message"),
            Loc.S("subscription_payment_title"),
            Loc.S("subscription_payment_confirm"),
            Loc.S("subscription_payment_cancel"));
        if (generation != _session.Generation) return;
        if (_referrals != null)
            await _referrals.RefreshPaymentAsync(paymentConfirmed, referralIdentity, generation);
        // The member session is refreshed here only when no referral service exists.
        await RefreshAfterPurchaseAsync(_referrals == null);
    }

    private bool OpenPayUrl(ProductCardViewModel? sel)
    {
        if (sel == null) { _notice.Show(Loc.S("subscription_err_no_product")); return false; }
        if (string.IsNullOrEmpty(sel.PayUrl)) { _notice.Show(Loc.S("subscription_err_no_payurl")); return false; }
        // A false return and an exception from the opener both show the same open-failed notice.
        try { if (!_interaction.OpenPaymentUrl(sel.PayUrl)) { _notice.Show(Loc.S("subscription_err_open_failed")); return false; } return true; }
        catch { _notice.Show(Loc.S("subscription_err_open_failed")); return false; }
    }

    private async Task RefreshAfterPurchaseAsync(bool refreshMember = true)
    {
        try
        {
            // Any exception from either refresh is swallowed by the catch below, so a purchase
            // never reports a refresh error.
            if (refreshMember)
                await _session.RefreshAsync();
            // 刷新会员资料成功后，若已升级 VIP/SVIP，再刷新线路/产品/分享等路由门控。
            // 会员资料失败（离线）则保持当前门控，不触发目录刷新。
            var lvl = _session.Current?.Level ?? MemberLevel.Free;
            // The catalog is refreshed only for a paid level; at Free, offline or otherwise, the
            // current gating is kept.
            if (lvl == MemberLevel.Vip || lvl == MemberLevel.Svip)
                await _catalogRefresh.RefreshAsync("post-purchase-upgrade");
        }
        catch { }
    }

    private void RefreshCards()
    {
        // The selected Id is read before Clear so that the choice survives a rebuild; if that Id
        // is missing from the new list, the first card is selected instead.
        var selectedId = ProductCards.FirstOrDefault(c => c.IsSelected)?.Id;
        ProductCards.Clear();
        // With no catalog yet, the page stays empty.
        var list = IsVipSelected ? _catalog?.Vip : _catalog?.Svip;
        if (list == null) return;
        foreach (var p in list) ProductCards.Add(ProductCardViewModel.FromProduct(p));
        if (ProductCards.Count > 0)
        {
            var keep = selectedId.HasValue ? ProductCards.FirstOrDefault(c => c.Id == selectedId.Value) : null;
            (keep ?? ProductCards[0]).IsSelected = true;
        }
    }
}
