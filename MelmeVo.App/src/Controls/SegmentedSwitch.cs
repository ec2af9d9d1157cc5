using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelmeVo.App.Controls;

/// <summary>
/// Two segments, one selected. IsSecondSelected is true for the second; every change, by a click or
/// a binding, raises the routed SelectionChanged with the old and new values.
/// </summary>
public class SegmentedSwitch : Border
{
	/// <summary>
	/// Frozen and static, so every instance shares them.
	/// </summary>
	static readonly Brush SelectedBrush = (Brush)new SolidColorBrush(Color.FromRgb(0xFD, 0x6F, 0x01)).GetAsFrozen();
	static readonly Brush TextBrush = (Brush)new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)).GetAsFrozen();

	public static readonly DependencyProperty FirstTextProperty =
		DependencyProperty.Register(nameof(FirstText), typeof(string), typeof(SegmentedSwitch),
			new PropertyMetadata(string.Empty, (d, _) => ((SegmentedSwitch)d).UpdateLook()));

	public static readonly DependencyProperty SecondTextProperty =
		DependencyProperty.Register(nameof(SecondText), typeof(string), typeof(SegmentedSwitch),
			new PropertyMetadata(string.Empty, (d, _) => ((SegmentedSwitch)d).UpdateLook()));

	/// <summary>
	/// Two-way by default, so segment clicks write back to a bound source.
	/// </summary>
	public static readonly DependencyProperty IsSecondSelectedProperty =
		DependencyProperty.Register(nameof(IsSecondSelected), typeof(bool), typeof(SegmentedSwitch),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectionChanged));

	public static readonly RoutedEvent SelectionChangedEvent =
		EventManager.RegisterRoutedEvent(nameof(SelectionChanged), RoutingStrategy.Bubble,
			typeof(RoutedPropertyChangedEventHandler<bool>), typeof(SegmentedSwitch));

	readonly Border _first;
	readonly Border _second;

	public SegmentedSwitch()
	{
		// Unlike the segment brushes, this one is created per instance and not frozen.
		Background = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2));
		CornerRadius = new CornerRadius(16);
		Padding = new Thickness(2);
		_first = Segment(false);
		_second = Segment(true);
		StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
		panel.Children.Add(_first);
		panel.Children.Add(_second);
		Child = panel;
		UpdateLook();
	}

	public string FirstText { get => (string)GetValue(FirstTextProperty); set => SetValue(FirstTextProperty, value); }

	public string SecondText { get => (string)GetValue(SecondTextProperty); set => SetValue(SecondTextProperty, value); }

	public bool IsSecondSelected { get => (bool)GetValue(IsSecondSelectedProperty); set => SetValue(IsSecondSelectedProperty, value); }

	public event RoutedPropertyChangedEventHandler<bool> SelectionChanged
	{
		add => AddHandler(SelectionChangedEvent, value);
		remove => RemoveHandler(SelectionChangedEvent, value);
	}

	Border Segment(bool second)
	{
		Border segment = new Border
		{
			CornerRadius = new CornerRadius(14),
			Padding = new Thickness(16, 6, 16, 6),
			Cursor = Cursors.Hand,
			Child = new TextBlock { FontSize = 13 },
		};
		// SetCurrentValue keeps a two-way binding on the property alive.
		segment.MouseLeftButtonUp += (_, e) =>
		{
			e.Handled = true;
			// Clicking the segment that is already selected sets an equal value, so no callback
			// and no SelectionChanged follow.
			SetCurrentValue(IsSecondSelectedProperty, second);
		};
		return segment;
	}

	static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		SegmentedSwitch control = (SegmentedSwitch)d;
		control.UpdateLook();
		// Raised after the look is updated, for clicks and binding changes alike.
		control.RaiseEvent(new RoutedPropertyChangedEventArgs<bool>((bool)e.OldValue, (bool)e.NewValue, SelectionChangedEvent));
	}

	void UpdateLook()
	{
		// Guards against callbacks that arrive before the constructor has created both segments.
		if(_first == null || _second == null)
			return;

		Paint(_first, FirstText, !IsSecondSelected);
		Paint(_second, SecondText, IsSecondSelected);
	}

	static void Paint(Border segment, string text, bool selected)
	{
		segment.Background = selected ? SelectedBrush : Brushes.Transparent;
		// The child is always the TextBlock created in Segment.
		TextBlock label = (TextBlock)segment.Child;
		label.Text = text;
		label.Foreground = selected ? Brushes.White : TextBrush;
	}
}
