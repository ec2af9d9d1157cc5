/*
 * Passes the page's lifetime and input to the subscription view model. It forwards switch changes,
 * card clicks and wheel scrolling, and skips switch events that only repeat the view model's
 * current state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

/// <summary>
/// 订阅页 code-behind——转交给 SubscriptionViewModel。
/// </summary>
public partial class SubscriptionPage : UserControl
{
    private readonly SubscriptionViewModel _vm;

    public SubscriptionPage(SubscriptionViewModel vm)
    {
        // `_vm` is assigned before `InitializeComponent`, so any handler raised while the XAML
        // loads already has the view model.
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await _vm.LoadAsync();
        Unloaded += (_, _) => _vm.Leave();
    }

    private void MembershipSwitch_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<bool> e)
    {
        // This guard stops a loop: when the view model sets the switch itself, the switch raises
        // this event again.
        if (_vm.IsSvipSelected == e.NewValue)
        {
            return; // 程序化反向设置，VM 已是这个值——不重复取消/重拉（防循环）
        }

        if (e.NewValue)
        {
            _vm.SwitchToSvip();
        }
        else
        {
            _vm.SwitchToVip();
        }
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ProductCardViewModel card)
        {
            _vm.Select(card);
        }
    }

    private void OnProductWheel(object sender, MouseWheelEventArgs e)
    {
        // When nothing overflows, the event is left unhandled so that an outer scroller still
        // receives it.
        if (ProductScroll.ScrollableWidth <= 0)
        {
            return;
        }

        // Vertical wheel motion is turned into horizontal motion. For example, offset 300 with a
        // wheel-up delta of 120 moves to 180, toward the left.
        ProductScroll.ScrollToHorizontalOffset(ProductScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }
}
