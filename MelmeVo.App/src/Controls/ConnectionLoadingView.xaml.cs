/*
 * Shows a connection spinner only after it has stayed active for 200 ms, so short connections
 * never flash it on screen. IsActive, Loaded, Unloaded and visibility changes all go through
 * UpdateActiveState, Hide, StartMotion and StopMotion. Two animation clocks drive the ring: one
 * rotates a transform, and one animates the private SweepAngle property, which redraws the arc.
 * The sweep and the fade-in only run when UiMotionPreferences reports animations as enabled. The
 * rotation runs whenever the view is active, loaded and visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MelmeVo.App.Controls;

public partial class ConnectionLoadingView
{
	public static readonly DependencyProperty IsActiveProperty =
		DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ConnectionLoadingView),
			new PropertyMetadata(false, OnActiveChanged));

	/// <summary>
	/// Arc length in degrees, measured clockwise from the top. Every change rebuilds the ring
	/// geometry through UpdateArc.
	/// </summary>
	static readonly DependencyProperty SweepAngleProperty =
		DependencyProperty.Register(nameof(SweepAngle), typeof(double), typeof(ConnectionLoadingView),
			new PropertyMetadata(90.0, OnSweepChanged));

	/// <summary>
	/// Delays the reveal. Hide stops it, so a deactivation within 200 ms means the view never
	/// appears.
	/// </summary>
	readonly DispatcherTimer _revealTimer;

	internal AnimationClock RotationClock { get; private set; }

	internal AnimationClock SweepClock { get; private set; }

	public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }

	internal double SweepAngle => (double)GetValue(SweepAngleProperty);

	public ConnectionLoadingView()
	{
		InitializeComponent();
		UpdateArc();
		_revealTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
		{
			Interval = TimeSpan.FromMilliseconds(200),
		};
		_revealTimer.Tick += (_, _) => Reveal();
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		// Visibility can change through ancestors without IsActive changing, so the clocks follow
		// it here. StartMotion still checks all three conditions.
		IsVisibleChanged += (_, _) =>
		{
			if(IsVisible)
				StartMotion();
			else
				StopMotion();
		};
	}

	static void OnActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		=> ((ConnectionLoadingView)d).UpdateActiveState();

	static void OnSweepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		=> ((ConnectionLoadingView)d).UpdateArc();

	void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Removing the handler before adding it keeps repeated Loaded events from subscribing
		// twice to this static event. Unloaded removes the subscription again.
		SystemParameters.StaticPropertyChanged -= OnMotionPreferenceChanged;
		SystemParameters.StaticPropertyChanged += OnMotionPreferenceChanged;
		UpdateActiveState();
	}

	void OnUnloaded(object sender, RoutedEventArgs e)
	{
		SystemParameters.StaticPropertyChanged -= OnMotionPreferenceChanged;
		Hide();
	}

	void UpdateActiveState()
	{
		if(!IsActive || !IsLoaded)
		{
			Hide();
			return;
		}

		// If the view is already visible, nothing restarts. A new start only begins the delay
		// timer.
		if(Visibility != Visibility.Visible)
			_revealTimer.Start();
	}

	void Reveal()
	{
		_revealTimer.Stop();
		// The state may have changed while the timer was pending.
		if(!IsActive || !IsLoaded)
			return;

		Visibility = Visibility.Visible;
		if(UiMotionPreferences.ReadAnimationsEnabled())
			BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
			{
				EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
			});

		StartMotion();
	}

	void Hide()
	{
		_revealTimer.Stop();
		Visibility = Visibility.Collapsed;
		// Clearing the opacity animation drops any fade in progress, so opacity returns to its
		// base value.
		BeginAnimation(OpacityProperty, null);
		StopMotion();
	}

	void StartMotion()
	{
		if(!IsActive || !IsLoaded || !IsVisible)
			return;

		// The rotation ignores the motion preference. Only the sweep below depends on it.
		if(RotationClock == null)
		{
			DoubleAnimation rotation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2))
			{
				RepeatBehavior = RepeatBehavior.Forever,
			};
			RotationClock = rotation.CreateClock();
			Rotation.ApplyAnimationClock(RotateTransform.AngleProperty, RotationClock);
		}

		// 只對真值啟動 sweep；設定值為準，不讀 client window。
		if(SweepClock != null || !UiMotionPreferences.ReadAnimationsEnabled())
			return;

		// The sweep has the same 1.2 s period as the rotation: 90° at the start, eased to 270° at
		// 600 ms, then back to 90° at 1.2 s.
		DoubleAnimationUsingKeyFrames sweep = new DoubleAnimationUsingKeyFrames
		{
			Duration = TimeSpan.FromSeconds(1.2),
			RepeatBehavior = RepeatBehavior.Forever,
		};
		sweep.KeyFrames.Add(new DiscreteDoubleKeyFrame(90, KeyTime.FromTimeSpan(TimeSpan.Zero)));
		sweep.KeyFrames.Add(new EasingDoubleKeyFrame(270, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)))
		{
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
		});
		sweep.KeyFrames.Add(new EasingDoubleKeyFrame(90, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2)))
		{
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
		});
		SweepClock = sweep.CreateClock();
		ApplyAnimationClock(SweepAngleProperty, SweepClock);
	}

	void StopMotion()
	{
		RotationClock?.Controller?.Remove();
		RotationClock = null;
		// Clears whatever animation is left on the transform's angle, in addition to removing the
		// clock.
		Rotation.BeginAnimation(RotateTransform.AngleProperty, null);
		StopSweep();
	}

	void StopSweep()
	{
		SweepClock?.Controller?.Remove();
		SweepClock = null;
		BeginAnimation(SweepAngleProperty, null);
	}

	void OnMotionPreferenceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if(e.PropertyName != nameof(SystemParameters.ClientAreaAnimation))
			return;

		// Clears the opacity animation and re-runs StartMotion, which starts the sweep again if
		// animations are now enabled. Clocks that already exist are left in place.
		Dispatcher.BeginInvoke(() => // opacity 允許；sweep 跟隨設定啟停。
		{
			if(!UiMotionPreferences.ReadAnimationsEnabled())
				StopSweep();
			BeginAnimation(OpacityProperty, null);
			StartMotion();
		});
	}

	void UpdateArc()
	{
		if(Ring == null)
			return;

		// The ring is a circle of radius 14.5 centred at (16,16), starting at the top (16,1.5).
		// The end point is sin/−cos of the angle, so 90° gives (30.5,16). 270° gives (1.5,16) with
		// the large-arc flag set, because the sweep exceeds 180°.
		double radians = SweepAngle * Math.PI / 180;
		PathFigure figure = new PathFigure { StartPoint = new Point(16, 1.5), IsClosed = false, IsFilled = false };
		figure.Segments.Add(new ArcSegment(
			new Point(16 + 14.5 * Math.Sin(radians), 16 - 14.5 * Math.Cos(radians)),
			new Size(14.5, 14.5), 0, SweepAngle > 180, SweepDirection.Clockwise, true));
		PathGeometry geometry = new PathGeometry(new[] { figure });
		// Frozen so that the geometry assigned to Ring cannot be modified afterwards.
		geometry.Freeze();
		Ring.Data = geometry;
	}
}
