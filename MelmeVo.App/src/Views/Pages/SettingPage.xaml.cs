/*
 * Lets the user pick one of two UI languages from a popup. The popup toggles on each click, and on
 * opening it colours the current language's label. Only the two known codes are passed to the view
 * model's command, and any click inside the popup closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

public partial class SettingPage : UserControl
{
    /// <summary>
    /// The brushes are frozen, so one static instance can be shared by every page instance.
    /// </summary>
    private static readonly Brush ThemeOrange = (Brush)new SolidColorBrush(Color.FromRgb(0xFD, 0x6F, 0x01)).GetAsFrozen();
    private static readonly Brush NormalGray = (Brush)new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)).GetAsFrozen();

    public SettingPage(SettingViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void OnLanguageClick(object sender, RoutedEventArgs e)
    {
        LangPopup.IsOpen = !LangPopup.IsOpen;
        if (LangPopup.IsOpen)
        {
            HighlightCurrentLanguage();
        }
    }

    private void OnSelectLanguage(object sender, MouseButtonEventArgs e)
    {
        // A tag outside the two supported codes is ignored, but the popup still closes.
        if (sender is FrameworkElement border
            && border.Tag is string code
            && (code == "zh-Hans" || code == "en")
            && DataContext is SettingViewModel vm)
        {
            vm.SetLanguageCommand.Execute(code);
        }
        LangPopup.IsOpen = false;
    }

    private void HighlightCurrentLanguage()
    {
        var current = (DataContext as SettingViewModel)?.CurrentLanguageCode;
        LangTextZh.Foreground = current == "zh-Hans" ? ThemeOrange : NormalGray;
        LangTextEn.Foreground = current == "en" ? ThemeOrange : NormalGray;
    }
}
