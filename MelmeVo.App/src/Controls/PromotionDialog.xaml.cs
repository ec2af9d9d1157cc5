/*
 * A promotion window that reports through Completed, at most once: true for an image click, false
 * for the close button or Escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelmeVo.App.Controls;

public partial class PromotionDialog : Window
{
	/// <summary>
	/// Set on the first Finish, so later clicks or keys raise nothing.
	/// </summary>
	bool _completed;

	public event Action<bool> Completed;

	public PromotionDialog(ImageSource image, double width, double height)
	{
		InitializeComponent();
		Width = width;
		Height = height;
		PromotionImage.Source = image;
		Adapt(width, height);
	}

	void OnSizeChanged(object sender, SizeChangedEventArgs e)
	{
		Adapt(e.NewSize.Width, e.NewSize.Height);
	}

	// 寬高任一邊框都不得裁到 PNG 四邊貼齊的廣告內容。
	void Adapt(double width, double height)
	{
		if(ImageCanvas == null)
			return;

		// The canvas keeps a 375:708 width-to-height ratio and fits within the window less 32 px,
		// at most 480 and at least 1 tall. Example: 400×600 gives min(568, 694.7) capped at 480,
		// width ≈254.2, and a close-button top margin ≈86.
		double imageHeight = Math.Max(1, Math.Min(480,
			Math.Min(height - 32, (width - 32) * 708 / 375)));
		ImageCanvas.Height = imageHeight;
		ImageCanvas.Width = imageHeight * 375 / 708;
		CloseButton.Margin = new Thickness(0, 8 + imageHeight * 115 / 708, 8, 0);
	}

	void Finish(bool clicked)
	{
		if(_completed)
			return;

		_completed = true;
		Completed?.Invoke(clicked);
	}

	void OnImageClick(object sender, MouseButtonEventArgs e)
	{
		e.Handled = true;
		Finish(true);
	}

	void OnCloseClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		Finish(false);
	}

	// IsCancel 對透明按鈕不可靠；Escape 亦移交 callback。
	void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if(e.Key != Key.Escape)
			return;

		// Marked handled so the key goes no further once it has completed the dialog.
		e.Handled = true;
		Finish(false);
	}
}
