/*
 * Maps the page's three mouse-click entries to view-model commands. Each command runs only if it
 * currently reports that it can execute.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MelmeVo.App.ViewModels;

namespace MelmeVo.App.Views.Pages;

/// <summary>
/// 账户管理页。
/// 三个功能入口（修改密码/注销账号/退出登录），各自调用 ViewModel 方法。
/// </summary>
public partial class AccountPage : UserControl
{
    private readonly AccountViewModel _vm;

    public AccountPage(AccountViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void ChangePassword_Click(object sender, MouseButtonEventArgs e)
    {
        RunIfIdle(_vm.GoChangePasswordCommand);
    }

    private void DeleteAccount_Click(object sender, MouseButtonEventArgs e)
    {
        RunIfIdle(_vm.GoDeleteAccountCommand);
    }

    private void Logout_Click(object sender, MouseButtonEventArgs e)
    {
        RunIfIdle(_vm.LogoutCommand);
    }

    /// <summary>
    /// Mouse handlers do not honour a command's enabled state on their own. This check makes a
    /// click on a disabled entry do nothing.
    /// </summary>
    private static void RunIfIdle(System.Windows.Input.ICommand cmd)
    {
        if (cmd.CanExecute(null)) cmd.Execute(null);
    }
}
