/*
 * Keeps two password inputs, a masked `PasswordBox` and a plain `TextBox`, holding the same text.
 * Only one of the two is visible at a time. Each edit is pushed into the view model's `Password`
 * and mirrored into the other control. `_syncingPassword` stops that mirroring from echoing back.
 * Placeholder labels are shown only while their input is empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

/// <summary>
/// 注册页 code-behind——密码输入同步到 RegisterViewModel，并维护输入框占位提示。
/// </summary>
public partial class RegisterPage : UserControl
{
    private readonly RegisterViewModel _vm;
    /// <summary>
    /// False means the masked box is visible; the flag also chooses which control the placeholder
    /// check reads.
    /// </summary>
    private bool _passwordVisible;
    /// <summary>
    /// This is set while one password control writes into the other. The change event that write
    /// raises then returns early instead of writing back again.
    /// </summary>
    private bool _syncingPassword;

    public RegisterPage(RegisterViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // The initial calls set each placeholder for the starting text, because the change
        // handlers fire only on later edits.
        UpdateTextPlaceholder(AccountBox, AccountPlaceholder);
        UpdatePasswordPlaceholder();
        UpdateTextPlaceholder(InviteBox, InvitePlaceholder);
    }

    private void AccountBox_OnTextChanged(object sender, TextChangedEventArgs e)
        => UpdateTextPlaceholder(AccountBox, AccountPlaceholder);

    private void InviteBox_OnTextChanged(object sender, TextChangedEventArgs e)
        => UpdateTextPlaceholder(InviteBox, InvitePlaceholder);

    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingPassword)
        {
            return;
        }

        if (sender is PasswordBox passwordBox)
        {
            _vm.Password = passwordBox.Password;
            _syncingPassword = true;
            PasswordTextBox.Text = passwordBox.Password;
            _syncingPassword = false;
            UpdatePasswordPlaceholder();
        }
    }

    private void PasswordTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingPassword)
        {
            return;
        }

        if (sender is TextBox textBox)
        {
            _vm.Password = textBox.Text;
            _syncingPassword = true;
            PasswordBox.Password = textBox.Text;
            _syncingPassword = false;
            UpdatePasswordPlaceholder();
        }
    }

    private void TogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
    {
        _passwordVisible = !_passwordVisible;

        // The newly shown control takes the hidden one's text before the swap completes. `Hidden`
        // keeps the layout slot, so the two inputs don't shift when they swap.
        if (_passwordVisible)
        {
            PasswordTextBox.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Hidden;
            PasswordTextBox.Text = PasswordBox.Password;
            PasswordEyeIcon.Source = new BitmapImage(new System.Uri("/Resources/icon_eyeopen.png", System.UriKind.Relative));
        }
        else
        {
            PasswordBox.Visibility = Visibility.Visible;
            PasswordTextBox.Visibility = Visibility.Hidden;
            PasswordBox.Password = PasswordTextBox.Text;
            PasswordEyeIcon.Source = new BitmapImage(new System.Uri("/Resources/icon_eyeclose.png", System.UriKind.Relative));
        }
        UpdatePasswordPlaceholder();
    }

    /// <summary>
    /// The placeholder shows only for an empty string; text of spaces alone counts as input and
    /// hides it.
    /// </summary>
    private static void UpdateTextPlaceholder(TextBox box, TextBlock placeholder)
    {
        if (box is null || placeholder is null)
        {
            return;
        }

        placeholder.Visibility = string.IsNullOrEmpty(box.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdatePasswordPlaceholder()
    {
        // It returns without changes if either control is missing.
        if (PasswordBox is null || PasswordPlaceholder is null)
        {
            return;
        }

        string pwdText = _passwordVisible
            ? PasswordTextBox.Text
            : PasswordBox.Password;
        PasswordPlaceholder.Visibility = string.IsNullOrEmpty(pwdText)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
