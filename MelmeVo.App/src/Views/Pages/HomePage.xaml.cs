/*
 * Drives the home page's layered, rotating connection graphic and its mode picker from a
 * HomeViewModel. Ten Image layers each turn around their centre, and ViewStateChanged, handled
 * only while the page is loaded, moves them between an idle set, a faster connecting set with its
 * own extra layer, and an on or off image set. _imageVersion records which image set is showing,
 * so SyncAnimation can catch up on load without needless reloads. A mode row is restyled after a
 * successful switch, and a short timer then closes the popup.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelmeVo.App.ViewModels;
using MelmeVo.Core.Abstractions;

namespace MelmeVo.App.Views.Pages;

public partial class HomePage : UserControl
{
    /// <summary>
    /// 0 while the off images show and 1 once a connection finishes; StartConnectingAnimation adds
    /// 1 instead, so the value can pass 1.
    /// </summary>
    private int _imageVersion;

    /// <summary>
    /// Seconds per full turn, so a larger value spins slower: SpeedA takes 30 s per revolution and
    /// SpeedD takes 1 s.
    /// </summary>
    private const double SpeedA = 30;
    private const double SpeedB = 18;
    private const double SpeedC = 10;
    private const double SpeedD = 1;

    /// <summary>
    /// Rows match _images indexes, column 0 holding the off image and column 1 the on image; an
    /// empty name leaves the layer with no source, so in the on set layer 8 shows nothing.
    /// </summary>
    private static readonly string[,] ImageNames =
    {
        { "off_circle_bottom", "on_circle_bottom" },
        { "off_circle_left",   "on_circle_left" },
        { "off_circle_top",    "on_circle_top" },
        { "off_dot_bottom",    "on_dot_bottom" },
        { "off_dot_left",      "on_dot_left" },
        { "off_dot_top",       "on_dot_top" },
        { "off_dot_right",     "on_dot_right" },
        { "off_circle_center", "on_disconnect_btn" },
        { "off_power",         "" },
        { "off_connecting",    "" },
    };

    /// <summary>
    /// Layers 7 and 8 never rotate, and layer 9 joins ImageContainer only while connecting.
    /// </summary>
    private readonly Image[] _images = new Image[10];
    private readonly HomeViewModel _vm;
    private DispatcherTimer? _popupCloseTimer;

    /// <summary>
    /// Frozen so that one static brush can be shared by every page instance.
    /// </summary>
    private static readonly Brush ModeOrange = (Brush)new SolidColorBrush(Color.FromRgb(253, 111, 1)).GetAsFrozen();
    private static readonly Brush RowSelectedBg = (Brush)new SolidColorBrush(Color.FromRgb(255, 244, 236)).GetAsFrozen();
    private static readonly Brush RowText = (Brush)new SolidColorBrush(Color.FromRgb(68, 68, 68)).GetAsFrozen();

    public HomePage(HomeViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        CreateImages();
        StartInitialRotations();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribed before syncing and removed on unload, so the page reacts only while shown and
        // the view model no longer holds this handler afterwards.
        _vm.ViewStateChanged += OnConnectionStateChanged;
        _vm.StartCountdown();
        // The state may have changed while the page was unloaded; this catches up on every state
        // but Error, which leaves the visuals as they are.
        SyncAnimation(_vm.State);
        SetModeVisual(_vm.IsGlobalMode);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _vm.ViewStateChanged -= OnConnectionStateChanged;
        _vm.StopCountdown();
    }

    private void CreateImages()
    {
        for (var i = 0; i < 9; i++)
        {
            _images[i] = NewLayer(LoadImageByName(i, 0));
            ImageContainer.Children.Add(_images[i]);
        }

        // Layer 9 is built now but stays out of the container until StartConnectingAnimation adds
        // it.
        _images[9] = NewLayer(LoadImageByName(9, 0));
    }

    private static Image NewLayer(ImageSource? src)
    {
        var image = new Image
        {
            Width = 200.0,
            Height = 200.0,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform()
        };
        image.Source = src;

        return image;
    }

    private static ImageSource? LoadImageByName(int index, int version)
    {
        // Math.Min caps the column at 1, so a version of 2 or more from repeated connecting still
        // picks the on image.
        var name = ImageNames[index, Math.Min(version, 1)];
        return string.IsNullOrEmpty(name)
            ? null
            : new BitmapImage(new Uri($"/Resources/{name}.png", UriKind.Relative));
    }

    private void StartRotation(int index, double speed, bool clockwise)
    {
        if (_images[index].RenderTransform is not RotateTransform transform)
        {
            return;
        }

        // From reads the current animated angle, so a speed change carries on from where the layer
        // is rather than jumping back; a layer at 90° turning clockwise goes 90→450 each cycle.
        // BeginAnimation then replaces any running animation on Angle.
        var animation = new DoubleAnimation
        {
            From = transform.Angle,
            By = clockwise ? 360.0 : -360.0,
            Duration = TimeSpan.FromSeconds(speed),
            RepeatBehavior = RepeatBehavior.Forever
        };
        transform.BeginAnimation(RotateTransform.AngleProperty, animation);
    }

    private void StartInitialRotations()
    {
        StartRotation(0, SpeedA, true);
        StartRotation(1, SpeedA, true);
        StartRotation(2, SpeedA, true);
        StartRotation(3, SpeedB, false);
        StartRotation(4, SpeedB, false);
        StartRotation(5, SpeedB, false);
        StartRotation(6, SpeedB, false);
    }

    private void OnConnectBtnClick(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click does not bubble further; the task is discarded, and the
        // visuals follow from ViewStateChanged instead.
        e.Handled = true;
        _ = _vm.ToggleConnectAsync();
    }

    private void OnConnectionStateChanged(ConnectionState state)
    {
        // Unlike SyncAnimation, there is no version guard here, so every Connected or Disconnected
        // event reloads the images; default covers Disconnected, Disconnecting and any other
        // state.
        switch (state)
        {
            case ConnectionState.Connecting:
                StartConnectingAnimation();
                break;
            case ConnectionState.Connected:
                FinishConnectingAnimation();
                break;
            case ConnectionState.Error:
                break;
            default:
                DisconnectedAnimation();
                break;
        }
    }

    private void SyncAnimation(ConnectionState state)
    {
        // The version check keeps a page that already shows the on or off set from reloading every
        // image. Connecting also leaves version 1 behind, so the connecting layer tells that apart.
        if (state == ConnectionState.Connected && (_imageVersion != 1 || ImageContainer.Children.Contains(_images[9])))
        {
            FinishConnectingAnimation();
        }
        else if (state == ConnectionState.Connecting)
        {
            StartConnectingAnimation();
        }
        else if (state is ConnectionState.Disconnected or ConnectionState.Disconnecting && _imageVersion != 0)
        {
            DisconnectedAnimation();
        }
    }

    private void StartConnectingAnimation()
    {
        // No images are reloaded here, so the current set keeps showing while it spins faster;
        // going from 0 to 1 makes SyncAnimation rely on layer 9 to recognise this state.
        _imageVersion++;
        // The Contains checks stop a repeated call from adding the same element twice, which WPF
        // rejects; layer 9 is added last, so it draws above the others.
        if (ImageContainer.Children.Contains(_images[8]))
        {
            ImageContainer.Children.Remove(_images[8]);
        }

        if (!ImageContainer.Children.Contains(_images[9]))
        {
            ImageContainer.Children.Add(_images[9]);
        }

        // Each turn shortens to 10 s for layers 0 to 2 and to 1 s for the counter-clockwise layers
        // 3 to 6 and 9.
        StartRotation(0, SpeedC, true);
        StartRotation(1, SpeedC, true);
        StartRotation(2, SpeedC, true);
        StartRotation(9, SpeedD, false);
        StartRotation(3, SpeedD, false);
        StartRotation(4, SpeedD, false);
        StartRotation(5, SpeedD, false);
        StartRotation(6, SpeedD, false);
    }

    private void FinishConnectingAnimation()
    {
        // Layer 8 comes back at the top of the stack, layers 0 to 8 reload from column 1, and the
        // idle speeds return.
        _imageVersion = 1;
        if (ImageContainer.Children.Contains(_images[9]))
        {
            ImageContainer.Children.Remove(_images[9]);
        }

        if (!ImageContainer.Children.Contains(_images[8]))
        {
            ImageContainer.Children.Add(_images[8]);
        }

        for (var i = 0; i < 9; i++)
        {
            _images[i].Source = LoadImageByName(i, _imageVersion);
        }

        StartRotation(0, SpeedA, true);
        StartRotation(1, SpeedA, true);
        StartRotation(2, SpeedA, true);
        StartRotation(3, SpeedB, false);
        StartRotation(4, SpeedB, false);
        StartRotation(5, SpeedB, false);
        StartRotation(6, SpeedB, false);
    }

    private void DisconnectedAnimation()
    {
        // The same as FinishConnectingAnimation, except that the images reload from column 0.
        _imageVersion = 0;
        if (ImageContainer.Children.Contains(_images[9]))
        {
            ImageContainer.Children.Remove(_images[9]);
        }

        if (!ImageContainer.Children.Contains(_images[8]))
        {
            ImageContainer.Children.Add(_images[8]);
        }

        for (var i = 0; i < 9; i++)
        {
            _images[i].Source = LoadImageByName(i, _imageVersion);
        }

        StartRotation(0, SpeedA, true);
        StartRotation(1, SpeedA, true);
        StartRotation(2, SpeedA, true);
        StartRotation(3, SpeedB, false);
        StartRotation(4, SpeedB, false);
        StartRotation(5, SpeedB, false);
        StartRotation(6, SpeedB, false);
    }

    private async void OnDailyRewardsClick(object sender, RoutedEventArgs e)
    {
        await _vm.ClaimDailyRewardAsync();
    }

    private void OnModeButtonClick(object sender, RoutedEventArgs e)
    {
        ModePopup.IsOpen = !ModePopup.IsOpen;
    }

    private async void OnSelectGlobal(object sender, MouseButtonEventArgs e)
    {
        await OnSelectModeAsync(true);
    }

    private async void OnSelectSmart(object sender, MouseButtonEventArgs e)
    {
        await OnSelectModeAsync(false);
    }

    private async Task OnSelectModeAsync(bool global)
    {
        // Visuals change only when the view model reports success, but the popup closes either
        // way.
        if (await _vm.SwitchModeAsync(global))
        {
            SetModeVisual(global);
        }

        StartPopupCloseTimer();
    }

    private void SetModeVisual(bool global)
    {
        GlobalRow.Background = global ? RowSelectedBg : Brushes.Transparent;
        SmartRow.Background = global ? Brushes.Transparent : RowSelectedBg;
        GlobalText.Foreground = global ? ModeOrange : RowText;
        SmartText.Foreground = global ? RowText : ModeOrange;
        GlobalCheck.Visibility = global ? Visibility.Visible : Visibility.Collapsed;
        SmartCheck.Visibility = global ? Visibility.Collapsed : Visibility.Visible;

        var iconSource = global
            ? "/Resources/home_global.png"
            : "/Resources/home_smart.png";
        ModeIcon.Source = new BitmapImage(new Uri(iconSource, UriKind.Relative));
    }

    private void StartPopupCloseTimer()
    {
        // Stopping resets the countdown, so a second pick within 0.4 s restarts it; the -= before
        // += leaves exactly one Tick handler however often this runs.
        _popupCloseTimer ??= new DispatcherTimer();
        _popupCloseTimer.Stop();
        _popupCloseTimer.Interval = TimeSpan.FromSeconds(0.4);
        _popupCloseTimer.Tick -= OnPopupCloseTick;
        _popupCloseTimer.Tick += OnPopupCloseTick;
        _popupCloseTimer.Start();
    }

    private void OnPopupCloseTick(object? sender, EventArgs e)
    {
        // Stopped on the first tick, so each start closes the popup once.
        _popupCloseTimer?.Stop();
        ModePopup.IsOpen = false;
    }
}
