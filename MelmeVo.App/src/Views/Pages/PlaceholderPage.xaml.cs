/*
 * Gives the page a Title dependency property that defaults to an empty string, so XAML can set,
 * bind or style it like built-in properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelmeVo.App.Views.Pages;

public partial class PlaceholderPage : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(PlaceholderPage),
            new PropertyMetadata(string.Empty));

    public PlaceholderPage()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
