/*
 * PasswordBox.Password cannot be data-bound, so each of the three boxes pushes its text into the
 * view model on every change. Each also shows its placeholder only while the box is empty.
 */
using System.Windows;
using System.Windows.Controls;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

/// <summary>
/// 修改密码页。
/// 密码框为空时显示对应的占位提示文本。
/// </summary>
public partial class ChangePasswordPage : UserControl
{
    private readonly ChangePasswordViewModel _vm;

    public ChangePasswordPage(ChangePasswordViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void OldPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.OldPassword = OldPasswordBox.Password;
        // For example, clearing the last character shows the placeholder again, and typing one
        // character hides it.
        OldPasswordPlaceholder.Visibility = string.IsNullOrEmpty(OldPasswordBox.Password) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NewPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.NewPassword = NewPasswordBox.Password;
        NewPasswordPlaceholder.Visibility = string.IsNullOrEmpty(NewPasswordBox.Password) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ConfirmPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.ConfirmPassword = ConfirmPasswordBox.Password;
        ConfirmPasswordPlaceholder.Visibility = string.IsNullOrEmpty(ConfirmPasswordBox.Password) ? Visibility.Visible : Visibility.Collapsed;
    }
}
