/*
 * Fades an element's opacity in whenever its attached Selection value changes. The fade runs from
 * 0, or from the current opacity if a fade was interrupted, up to the element's non-animated
 * opacity over 140 ms. Per-element state lives in a private attached property. A version counter
 * in that state ensures that only the newest fade's Completed handler clears the animation.
 * Setting AnimationsEnabled to false, unloading the element, or the global motion preference all
 * end or skip the fade.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace MelmeVo.App.Controls;

public static class ContentFadeAssist
{
	public static readonly DependencyProperty SelectionProperty =
		DependencyProperty.RegisterAttached(
			"Selection",
			typeof(object),
			typeof(ContentFadeAssist),
			new PropertyMetadata(null, OnSelectionChanged));

	public static readonly DependencyProperty AnimationsEnabledProperty =
		DependencyProperty.RegisterAttached(
			"AnimationsEnabled",
			typeof(bool),
			typeof(ContentFadeAssist),
			new PropertyMetadata(true, OnAnimationsEnabledChanged));

	static readonly DependencyProperty StateProperty =
		DependencyProperty.RegisterAttached("State", typeof(FadeState), typeof(ContentFadeAssist));

	public static object GetSelection(DependencyObject element) => element.GetValue(SelectionProperty);

	public static void SetSelection(DependencyObject element, object value) => element.SetValue(SelectionProperty, value);

	public static bool GetAnimationsEnabled(DependencyObject element) => (bool)element.GetValue(AnimationsEnabledProperty);

	public static void SetAnimationsEnabled(DependencyObject element, bool value) => element.SetValue(AnimationsEnabledProperty, value);

	internal static AnimationClock GetAnimationClock(DependencyObject element) =>
		(element.GetValue(StateProperty) as FadeState)?.Clock;

	static void OnAnimationsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		// Only the change to false acts. Setting it back to true waits for the next Selection
		// change.
		if(d is FrameworkElement element && (bool)e.NewValue == false)
			Stop(element);
	}

	static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if(d is not FrameworkElement element)
			return;

		// Unsubscribing before subscribing keeps the handler single across many selection changes.
		element.Unloaded -= OnUnloaded;
		element.Unloaded += OnUnloaded;

		FadeState state = (FadeState)element.GetValue(StateProperty);
		if(state == null)
		{
			state = new FadeState();
			element.SetValue(StateProperty, state);
		}

		// The opacity is read before the animation is cleared, so an interrupted fade can resume
		// from its visible value instead of jumping.
		double from = element.Opacity;
		bool interrupted = state.IsAnimating;
		// The target is the opacity without animations. For example, with a base of 1 interrupted
		// at 0.6, the new fade runs 0.6→1, while an uninterrupted one runs 0→1.
		double to = (double)element.GetAnimationBaseValue(UIElement.OpacityProperty);
		// Each change bumps the version, so the Completed handler of an earlier fade sees a
		// mismatch and does nothing.
		int version = ++state.Version;
		element.BeginAnimation(UIElement.OpacityProperty, null);

		if(!element.IsLoaded || !GetAnimationsEnabled(element) || !UiMotionPreferences.ReadAnimationsEnabled())
		{
			Stop(element);
			return;
		}

		double start = interrupted ? from : 0;
		state.IsAnimating = true;

		DoubleAnimation a = new DoubleAnimation(start, to, TimeSpan.FromMilliseconds(140))
		{
			EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
		};
		a.Completed += (_, _) =>
		{
			if(version == state.Version)
				Stop(element);
		};

		AnimationClock clock = a.CreateClock();
		state.Clock = clock;
		element.ApplyAnimationClock(UIElement.OpacityProperty, clock, HandoffBehavior.SnapshotAndReplace);
		// Restarts the new clock at its beginning, aligned with the current tick.
		clock.Controller.SeekAlignedToLastTick(TimeSpan.Zero, TimeSeekOrigin.BeginTime);
	}

	static void OnUnloaded(object sender, RoutedEventArgs e) => Stop((FrameworkElement)sender);

	static void Stop(FrameworkElement element)
	{
		if(element.GetValue(StateProperty) is not FadeState state)
			return;

		// Incrementing the version here also invalidates any fade whose Completed event is still
		// pending.
		state.Version++;
		element.BeginAnimation(UIElement.OpacityProperty, null);
		state.IsAnimating = false;
		state.Clock = null;
	}

	sealed class FadeState
	{
		public int Version;
		public bool IsAnimating;
		public AnimationClock Clock;
	}
}
