/*
 * Lets XAML set a fixed width on the template's Underline part of a TextBox or PasswordBox. The
 * underline is also stretched horizontally to the edges of the nearest ancestor Border. A non-NaN
 * Width creates an UnderlineLayout, stored in a private attached property. The layout recomputes
 * width and margin on every LayoutUpdated while the input is loaded. Changing Width replaces that
 * layout, and NaN removes it and clears the geometry it had set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace MelmeVo.App.Controls;

/// <summary>
/// 桌面單行輸入框的底線固定變接觸的 MDS 字型 metrics,並在控制項結構可用後依
/// decorator 的相容換算把底線同步拉回內容盒邊界。
/// </summary>
public static class InputUnderlineAssist
{
	/// <summary>
	/// Accepts NaN, meaning "off", or any finite positive number. Zero, negatives and infinities
	/// are rejected by validation.
	/// </summary>
	public static readonly DependencyProperty WidthProperty =
		DependencyProperty.RegisterAttached(
			"Width",
			typeof(double),
			typeof(InputUnderlineAssist),
			new PropertyMetadata(double.NaN, OnWidthChanged),
			value => double.IsNaN((double)value) || double.IsFinite((double)value) && (double)value > 0);

	static readonly DependencyProperty StateProperty =
		DependencyProperty.RegisterAttached("State", typeof(UnderlineLayout), typeof(InputUnderlineAssist));

	public static double GetWidth(DependencyObject element) => (double)element.GetValue(WidthProperty);

	public static void SetWidth(DependencyObject element, double value) => element.SetValue(WidthProperty, value);

	static void OnWidthChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
	{
		if(element is not TextBox && element is not PasswordBox)
			return;

		Control input = (Control)element;
		// Detaching the old layout unhooks its event handlers and clears the values it wrote,
		// before any replacement is created.
		if(input.GetValue(StateProperty) is UnderlineLayout layout)
			layout.Detach();
		input.ClearValue(StateProperty);

		if(!double.IsNaN((double)args.NewValue))
			input.SetValue(StateProperty, new UnderlineLayout(input));
	}

	sealed class UnderlineLayout
	{
		readonly Control _input;
		Underline _underline;

		public UnderlineLayout(Control input)
		{
			_input = input;
			input.Loaded += OnLoaded;
			input.Unloaded += OnUnloaded;
			// An input that is already loaded gets no Loaded event, so the handler is run
			// directly.
			if(input.IsLoaded)
				OnLoaded(input, new RoutedEventArgs());
		}

		public void Detach()
		{
			_input.Loaded -= OnLoaded;
			_input.Unloaded -= OnUnloaded;
			_input.LayoutUpdated -= UpdateLayout;
			ResetGeometry();
		}

		void OnLoaded(object sender, RoutedEventArgs args)
		{
			_input.LayoutUpdated -= UpdateLayout;
			_input.LayoutUpdated += UpdateLayout;
			UpdateLayout(null, EventArgs.Empty);
		}

		void OnUnloaded(object sender, RoutedEventArgs args)
		{
			_input.LayoutUpdated -= UpdateLayout;
		}

		void ResetGeometry()
		{
			_underline?.ClearValue(FrameworkElement.WidthProperty);
			_underline?.ClearValue(FrameworkElement.MarginProperty);
			_underline = null;
		}

		void UpdateLayout(object sender, EventArgs args)
		{
			// Skipped until the input is visible and arranged, since ActualWidth and
			// TranslatePoint are only meaningful then.
			if(_input.Visibility != Visibility.Visible || !_input.IsArrangeValid)
				return;

			// The underline's visual parent is the decorator whose box is mapped onto the Border
			// below. Without a template part or parent, nothing is done on this pass.
			Underline underline = _input.Template?.FindName("Underline", _input) as Underline;
			if(underline == null || VisualTreeHelper.GetParent(underline) is not FrameworkElement decorator)
				return;

			// A reapplied template yields a new Underline, so the values written to the old
			// instance are cleared first.
			if(!ReferenceEquals(_underline, underline))
			{
				ResetGeometry();
				_underline = underline;
			}

			// The nearest Border up the tree from the input itself is taken as the content box. If
			// none is found, the margin stays zero.
			Border contentBox = null;
			for(DependencyObject ancestor = VisualTreeHelper.GetParent(_input);
				ancestor != null;
				ancestor = VisualTreeHelper.GetParent(ancestor))
			{
				if(ancestor is Border border)
				{
					contentBox = border;
					break;
				}
			}

			Thickness margin = new Thickness(0);
			if(contentBox != null && contentBox.ActualWidth > 0)
			{
				// The left margin pulls the decorator's left edge back to the Border's left edge,
				// and the right margin does the same on the right. Example: Border 200 wide,
				// decorator at x=12 and 176 wide gives left=12, right=12+176−200=−12, so the
				// margin is (−12,0,−12,0).
				double left = decorator.TranslatePoint(new Point(), contentBox).X;
				margin = new Thickness(
					-left,
					0,
					left + decorator.ActualWidth - contentBox.ActualWidth,
					0);
			}

			double requestedWidth = GetWidth(_input);
			// Values are written only when they differ, so layout passes that change nothing write
			// nothing.
			if(underline.Width != requestedWidth)
				underline.SetCurrentValue(FrameworkElement.WidthProperty, requestedWidth);
			if(underline.Margin != margin)
				underline.SetCurrentValue(FrameworkElement.MarginProperty, margin);
		}
	}
}
