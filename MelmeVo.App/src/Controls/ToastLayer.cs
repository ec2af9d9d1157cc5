using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelmeVo.App.Controls;

/// <summary>
/// A short message over the window's content for a few seconds. It takes no clicks, so it never
/// blocks the page under it; a new message replaces the one shown.
/// </summary>
public class ToastLayer : Border
{
	static readonly TimeSpan Duration = TimeSpan.FromSeconds(3);

	readonly TextBlock _text = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
	readonly DispatcherTimer _timer;

	public ToastLayer()
	{
		Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x33, 0x33, 0x33));
		CornerRadius = new CornerRadius(6);
		Padding = new Thickness(16, 8, 16, 8);
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Bottom;
		Margin = new Thickness(0, 0, 0, 40);
		IsHitTestVisible = false;
		Visibility = Visibility.Collapsed;
		Child = _text;
		_timer = new DispatcherTimer { Interval = Duration };
		_timer.Tick += (_, _) => Dismiss();
	}

	public void Show(string text)
	{
		_text.Text = text;
		Visibility = Visibility.Visible;
		// Restarting the timer gives a replacing message its full time.
		_timer.Stop();
		_timer.Start();
	}

	public void Dismiss()
	{
		_timer.Stop();
		Visibility = Visibility.Collapsed;
	}
}
