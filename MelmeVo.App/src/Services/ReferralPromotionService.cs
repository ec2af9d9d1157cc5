using System.Windows;
using System.Windows.Media.Imaging;
using MelmeVo.App.Controls;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using MelmeVo.Core.Timing;

namespace MelmeVo.App.Services;

/// <summary>
/// Shows the promotion over the main window when the configuration has one and PromotionCoordinator
/// allows it, never during a connect or claim flow; clicking the image opens the plans. Payments
/// opened from the plans are followed up, and every member refresh is offered to the coordinator to
/// confirm a purchase.
/// </summary>
public sealed class ReferralPromotionService
{
    private const string ImagePath = "pack://application:,,,/Resources/promotion.png";

    private readonly PromotionCoordinator _promotion;
    private readonly PurchaseFollowUpCoordinator _followUp;
    private readonly IMemberSession _session;
    private readonly INavigationService _nav;
    private Window? _owner;
    private int _panelModel;
    private bool _showing;

    public ReferralPromotionService(PromotionCoordinator promotion, PurchaseFollowUpCoordinator followUp,
        IMemberSession session, INavigationService nav, BusinessEvents events)
    {
        _promotion = promotion;
        _followUp = followUp;
        _session = session;
        _nav = nav;
        events.PromotionConfigured += model => _panelModel = model;
        events.MemberRefreshing += (_, member, _) =>
        {
            if (member is not null) _promotion.Observe(member);
        };
    }

    /// <summary> Set while a Home flow runs; the promotion waits for it to end. </summary>
    public bool InteractionBusy { get; set; }

    /// <summary> The window the promotion covers; it is first offered once the window shows. </summary>
    public void Attach(Window window)
    {
        _owner = window;
        window.ContentRendered += (_, _) => Opportunity();
    }

    public void Opportunity()
    {
        if (_owner is not { IsVisible: true } owner || InteractionBusy || _showing || _panelModel == 0) return;
        var member = _session.Current;
        if (!_promotion.Eligible(member)) return;

        _showing = true;
        var dialog = new PromotionDialog(new BitmapImage(new Uri(ImagePath)), owner.ActualWidth, owner.ActualHeight) { Owner = owner };
        dialog.Completed += clicked =>
        {
            dialog.Close();
            _showing = false;
            _promotion.Dismissed(member, clicked);
            if (clicked) _nav.NavigateTo("subscription");
        };
        // Recorded before showing, so a crash while it is up does not show it again at once.
        _promotion.Shown(member);
        dialog.ShowDialog();
    }

    public void OpenedPayment(MemberInfo before) => _followUp.Begin(before);

    public Task RefreshPaymentAsync(bool paid, MemberInfo before, long generation) => _followUp.CompleteAsync(paid, before, generation);
}
