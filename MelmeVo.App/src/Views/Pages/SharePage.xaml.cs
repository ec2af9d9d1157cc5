/*
 * Starts the view model's loading when the page is loaded and calls `Leave` when it is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

/// <summary>
/// 分享页 code-behind——只负责生命周期（Loaded/Unloaded）转交给 ShareViewModel。
/// </summary>
public partial class SharePage : UserControl
{
    public SharePage(ShareViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();
        Unloaded += (_, _) => vm.Leave();
    }
}
