/*
 * Handles the login form's view-side work for a LoginViewModel: placeholders that show while a box
 * is empty, the switch between account and phone login, and a password that can be shown or
 * hidden. A hidden PasswordBox and a plain TextBox hold the same text, and every edit in either
 * box is copied into the view model's Password by hand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

public partial class LoginPage : UserControl
{
    private readonly LoginViewModel _vm;
    private bool _passwordVisible;
    /// <summary>
    /// Set while one password control is written from the other, so the change event that this
    /// write raises returns at once instead of copying the text back.
    /// </summary>
    private bool _syncingPassword;

    public LoginPage(LoginViewModel vm)
    {
        // Set before InitializeComponent, so the password handlers find a view model if they run
        // while the XAML loads.
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        UpdateTextPlaceholder(AccountBox, AccountPlaceholder);
        UpdatePasswordPlaceholder();
        UpdateTextPlaceholder(PhoneBox, PhonePlaceholder);
        UpdateTextPlaceholder(OtpBox, OtpPlaceholder);
    }

    private void LoginModeSwitch_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<bool> e)
    {
        // NewValue true means phone login; an unchanged value makes no call.
        if (_vm.IsPhoneLogin != e.NewValue)
        {
            _vm.SetLoginMode(e.NewValue);
        }
    }

    private void AccountBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateTextPlaceholder(AccountBox, AccountPlaceholder);
    }

    private void PhoneBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateTextPlaceholder(PhoneBox, PhonePlaceholder);
    }

    private void OtpBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateTextPlaceholder(OtpBox, OtpPlaceholder);
    }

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
            // Typing "ab" here sets Password to "ab" and copies it into PasswordTextBox under the
            // flag, and that box's TextChanged handler then returns without writing back.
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

        if (_passwordVisible)
        {
            PasswordTextBox.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Collapsed;
            // Copies the text into the control about to be shown, so switching views keeps what
            // was typed.
            PasswordTextBox.Text = PasswordBox.Password;
            PasswordEyeIcon.Source = new BitmapImage(new Uri("/Resources/icon_eyeopen.png", UriKind.Relative));
        }
        else
        {
            PasswordBox.Visibility = Visibility.Visible;
            PasswordTextBox.Visibility = Visibility.Collapsed;
            PasswordBox.Password = PasswordTextBox.Text;
            PasswordEyeIcon.Source = new BitmapImage(new Uri("/Resources/icon_eyeclose.png", UriKind.Relative));
        }

        UpdatePasswordPlaceholder();
    }

    private static void UpdateTextPlaceholder(TextBox? box, TextBlock? placeholder)
    {
        // Named elements can still be null when a change event fires before InitializeComponent
        // has connected them.
        if (box is null || placeholder is null)
        {
            return;
        }

        placeholder.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdatePasswordPlaceholder()
    {
        if (PasswordBox is null || PasswordPlaceholder is null)
        {
            return;
        }

        // Reads whichever control is shown, so the placeholder matches what the user sees.
        var value = _passwordVisible
            ? PasswordTextBox.Text
            : PasswordBox.Password;

        PasswordPlaceholder.Visibility = string.IsNullOrEmpty(value)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
