/*
 * Connects a LineListViewModel to the line page: each Loaded event starts LoadState loading, the
 * tier switch chooses SVIP or VIP lines, and clicking a card selects that card's line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

public partial class LinePage : UserControl
{
    private readonly LineListViewModel _vm;

    public LinePage(LineListViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await _vm.LoadState.LoadAsync();
    }

    private void LineTierSwitch_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<bool> e)
    {
        // Returns when the view model already has the requested tier, so only a real change calls
        // a switch method.
        if (_vm.IsSvipSelected == e.NewValue)
        {
            return;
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

    private async void LineCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on elements whose DataContext is not a LineItemViewModel do nothing.
        if (sender is FrameworkElement fe && fe.DataContext is LineItemViewModel item)
        {
            await _vm.SelectAsync(item);
        }
    }
}
