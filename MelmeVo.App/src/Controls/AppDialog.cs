using System.Windows;
using System.Windows.Controls;
using MelmeVo.App.Localization;

namespace MelmeVo.App.Controls;

/// <summary>
/// The app's modal message boxes, built in code so any service can raise one. Each runs on the UI
/// thread whatever thread asks, and is owned by the app's visible window when there is one.
/// </summary>
public static class AppDialog
{
	public static void Show(string message, string title, string button = null)
		=> Run(message, title, button ?? Loc.S("common_ok"), null, true, null);

	/// <summary> False for the second button and for closing the dialog. </summary>
	public static bool Confirm(string message, string title, string yes = null, string no = null)
		=> Run(message, title, yes ?? Loc.S("common_ok"), no ?? Loc.S("common_cancel"), true, null) == true;

	/// <summary> True for the first choice, false for the second, null when the dialog is closed. </summary>
	public static bool? Choose(string message, string first, string second)
		=> Run(message, Loc.S("common_tip"), first, second, false, null);

	/// <summary> The text entered, or null when cancelled. </summary>
	public static string Prompt(string message, string title, string initial = null)
	{
		TextBox input = new TextBox { Text = initial ?? string.Empty, MinWidth = 280, Margin = new Thickness(0, 0, 0, 16) };
		return Run(message, title, Loc.S("common_ok"), Loc.S("common_cancel"), true, input) == true ? input.Text : null;
	}

	static bool? Run(string message, string title, string first, string second, bool secondCancels, TextBox input)
	{
		Application app = Application.Current;
		if(app != null && !app.Dispatcher.CheckAccess())
			return app.Dispatcher.Invoke(() => Run(message, title, first, second, secondCancels, input));

		Window owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
			?? (app?.MainWindow is { IsVisible: true } main ? main : null);
		Window dialog = new Window
		{
			Title = title,
			Owner = owner,
			SizeToContent = SizeToContent.WidthAndHeight,
			ResizeMode = ResizeMode.NoResize,
			ShowInTaskbar = owner == null,
			WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
			MaxWidth = 480,
		};
		bool? result = null;
		StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		Button AddButton(string text, bool value)
		{
			Button button = new Button { Content = text, MinWidth = 80, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
			button.Click += (_, _) =>
			{
				result = value;
				dialog.Close();
			};
			buttons.Children.Add(button);
			return button;
		}
		AddButton(first, true).IsDefault = true;
		if(second != null)
			AddButton(second, false).IsCancel = secondCancels;

		StackPanel panel = new StackPanel { Margin = new Thickness(20) };
		panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
		if(input != null)
			panel.Children.Add(input);
		panel.Children.Add(buttons);
		dialog.Content = panel;
		dialog.ShowDialog();
		return result;
	}
}
