/*
 * Keeps a masked PasswordBox and a plain TextBox holding the same password, so toggling visibility
 * swaps controls without losing input. Every edit in either control updates the view model's
 * Password and IsPasswordEmpty and mirrors the text into the other control.
 */
using System.Windows;
using System.Windows.Controls;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

/// <summary>
/// 注销账号页。
/// 支持密码可见性切换。
/// </summary>
public partial class DeleteAccountPage : UserControl
{
    private readonly DeleteAccountViewModel _vm;
    private bool _passwordVisible;
    /// <summary>
    /// Guards against echo: each mirror write raises the other control's change event, which would
    /// otherwise write back again.
    /// </summary>
    private bool _syncing;

    public DeleteAccountPage(DeleteAccountViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void DeletePasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // For example, typing "a" in the box sets the TextBox to "a" under _syncing. The resulting
        // TextChanged returns here without writing back.
        if (_syncing) return;
        _vm.Password = DeletePasswordBox.Password;
        _vm.IsPasswordEmpty = string.IsNullOrEmpty(DeletePasswordBox.Password);
        _syncing = true;
        DeletePasswordTextBox.Text = DeletePasswordBox.Password;
        _syncing = false;
    }

    private void DeletePasswordTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        _vm.Password = DeletePasswordTextBox.Text;
        _vm.IsPasswordEmpty = string.IsNullOrEmpty(DeletePasswordTextBox.Text);
        _syncing = true;
        DeletePasswordBox.Password = DeletePasswordTextBox.Text;
        _syncing = false;
    }

    private void TogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
    {
        _passwordVisible = !_passwordVisible;

        if (_passwordVisible)
        {
            DeletePasswordTextBox.Visibility = Visibility.Visible;
            DeletePasswordBox.Visibility = Visibility.Collapsed;
            // This copy raises TextChanged with _syncing false, so the view model is refreshed
            // with the same value on each toggle.
            DeletePasswordTextBox.Text = DeletePasswordBox.Password;
            DeletePasswordEyeIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/icon_eyeopen.png", UriKind.Relative));
        }
        else
        {
            DeletePasswordBox.Visibility = Visibility.Visible;
            DeletePasswordTextBox.Visibility = Visibility.Collapsed;
            DeletePasswordBox.Password = DeletePasswordTextBox.Text;
            DeletePasswordEyeIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/icon_eyeclose.png", UriKind.Relative));
        }
    }
}
