/*
 * A WPF control that shows sound settings: a master toggle, footstep and protection level sliders,
 * a headphone picker, connection status and an original or enhanced look. Outside code pushes
 * state in through Present and SetHeadphones, and user input goes back out through
 * SelectionRequested and HeadphoneRequested. While code is writing values into the controls, the
 * rendering flag keeps their change handlers from echoing those values back as requests. A change
 * of the enhanced state is either played as a timed sequence of stages or applied at once by
 * Finish, and animationGeneration lets a newer call cancel a sequence that is still running.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Calmenex.Presentation;

internal sealed record SoundPreferences(SoundSelection Selection, string? HeadphoneId);

public partial class SoundPage : UserControl
{
    /// <summary>
    /// rendering blocks the change handlers while code assigns control values, and ready stays
    /// false until InitializeComponent returns so handlers fired while the XAML loads are ignored.
    /// enhanced is the look last applied, and connected is the last connection flag Present
    /// received.
    /// </summary>
    private bool rendering, ready, enhanced, connected;
    /// <summary>
    /// Finish and Animate both increment this, and each tick of a running sequence compares it with
    /// the value it captured, stopping once a newer call has moved it on.
    /// </summary>
    private long animationGeneration;
    private SoundMode mode = SoundMode.Waiting;
    /// <summary>
    /// Starts null, so the first Master call always paints the button, and later calls skip
    /// repainting while Selection.Master is unchanged.
    /// </summary>
    private bool? masterDrawn;
    /// <summary>
    /// Called each time motion is decided, so a changed preference takes effect without rebuilding
    /// the page.
    /// </summary>
    private readonly Func<bool> motionPreference;
    private DispatcherTimer? animationTimer;
    private SoundDisplay? lastDisplay;
    private HeadphoneChoice[]? lastHeadphones;
    private string? lastHeadphoneSelection;

    public event Action<SoundSelection>? SelectionRequested;
    public event Action<string>? HeadphoneRequested;
    public event Action<AnimationSegment>? AnimationObserved;

    public SoundPage() : this(() => SystemParameters.ClientAreaAnimation) { }
    internal SoundPage(Func<bool> motionPreference)
    {
        this.motionPreference = motionPreference ?? throw new ArgumentNullException(nameof(motionPreference));
        InitializeComponent();
        ready = true;
        // On hiding, Finish snaps to the current look and bumps the generation so any pending
        // sequence stops, and Breathing then removes the pulse because IsVisible is false.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) Finish(enhanced);
            Breathing();
        };
    }

    /// <summary>
    /// Master off with both levels at 2 until Present supplies a selection.
    /// </summary>
    public SoundSelection Selection { get; private set; } = new(false, 2, 2);
    public SoundMode Mode => mode;

    public FrameworkElement GetGuideTarget(SoundGuideTarget target) => target switch
    {
        SoundGuideTarget.Headphones => Headphones,
        SoundGuideTarget.Master => MasterButton,
        _ => throw new ArgumentOutOfRangeException(nameof(target))
    };

    public Rect GetGuideBounds(SoundGuideTarget target, Visual relativeTo)
    {
        var element = GetGuideTarget(target);
        // Returns Rect.Empty when the element is hidden or not yet laid out (zero width), so
        // callers can tell there is nothing to point at.
        return element.IsVisible && element.RenderSize.Width > 0
            ? element.TransformToVisual(relativeTo).TransformBounds(new Rect(element.RenderSize))
            : Rect.Empty;
    }

    public void SetHeadphones(IEnumerable<HeadphoneChoice> values, string? selected)
    {
        var choices = values.Where(x => x.PhysicalVerified).ToArray();
        // Skips the update only if the filtered list matches item by item, the requested selection
        // is the same, and the combo box still shows it, so a combo that the user moved elsewhere
        // gets reset.
        if (lastHeadphones is not null && lastHeadphones.SequenceEqual(choices) &&
            lastHeadphoneSelection == selected && Equals(Headphones.SelectedValue, selected))
            return;
        lastHeadphones = choices;
        lastHeadphoneSelection = selected;
        // Assigning ItemsSource and SelectedValue raises SelectionChanged, and this flag stops
        // HeadphoneChanged from reporting those assignments as user choices; finally clears the
        // flag even on failure.
        rendering = true;
        try
        {
            Headphones.ItemsSource = choices;
            Headphones.SelectedValue = selected;
        }
        finally { rendering = false; }
    }

    public void Present(SoundDisplay display, bool animate = true)
    {
        // The early return applies only to animated calls, so a non-animated Present always
        // reapplies everything.
        if (animate && lastDisplay == display && Selection == display.Selection &&
            (display.HeadphoneId is null || Equals(Headphones.SelectedValue, display.HeadphoneId))) return;
        lastDisplay = display;
        // Compared before the fields are overwritten below; when the enhanced state itself does
        // not flip, this forces a Finish redraw so new levels or connection state still show.
        var preferenceChanged = Selection != display.Selection || connected != display.Connected || mode != display.Mode ||
            LoudSlider.UnavailableStep != display.UnavailableProtectionStep;
        connected = display.Connected;
        mode = display.Mode;
        rendering = true;
        try
        {
            Selection = display.Selection;
            LoudSlider.UnavailableStep = display.UnavailableProtectionStep;
            // A negative step means no step is unavailable, so the tooltip is cleared.
            LoudSlider.ToolTip = display.UnavailableProtectionStep >= 0 ? "当前引擎不支持较强档" : null;
            FootSlider.Value = Selection.FootstepLevel;
            LoudSlider.Value = Selection.ProtectionLevel;
            // A null id leaves the current headphone selection as it is.
            if (display.HeadphoneId is not null) Headphones.SelectedValue = display.HeadphoneId;
        }
        finally { rendering = false; }
        ConnectionDot.Fill = (Brush)FindResource(display.Connected ? "Brush.Connected" : "Brush.Disconnected");
        ConnectionLabel.Text = display.Connected ? "已连接游戏" : "未连接游戏";
        ConnectionLabel.Foreground = (Brush)FindResource(display.Connected ? "Brush.Foreground" : "Brush.ConnectionOffText");
        OriginalStatus.Text = mode == SoundMode.Waiting ? "等待游戏连接中" : "原声";
        OriginalStatus.FontSize = mode == SoundMode.Waiting ? 42 : 104;

        var on = mode == SoundMode.Enhanced;
        // The look flips only when the mode enters or leaves Enhanced, so Waiting and other modes
        // all show the original look.
        if (enhanced != on)
        {
            enhanced = on;
            if (animate && IsVisible && motionPreference()) Animate(on);
            else Finish(on);
        }
        else if (!animate || preferenceChanged) Finish(on);
    }

    private void ToggleMaster(object sender, RoutedEventArgs e)
    {
        // No rendering check here, and the button is not repainted; its look changes only when
        // Master runs from a later Finish or Animate.
        Selection = Selection with { Master = !Selection.Master };
        SelectionRequested?.Invoke(Selection);
    }

    private void LevelsChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The int cast truncates, so a slider value of 1.9 would be sent as 1.
        if (!ready || rendering) return;
        Selection = Selection with { FootstepLevel = (int)FootSlider.Value, ProtectionLevel = (int)LoudSlider.Value };
        SelectionRequested?.Invoke(Selection);
    }

    private void HeadphoneChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only string values are reported, so a cleared selection raises nothing.
        if (!rendering && Headphones.SelectedValue is string id) HeadphoneRequested?.Invoke(id);
    }

    private void Title(TextBlock title, bool on, double opacity)
    {
        title.Foreground = (Brush)FindResource(on ? "Brush.White" : "Brush.TitleOff");
        title.Opacity = opacity;
    }

    private void Component(bool foot, bool on, bool animate)
    {
        // A row is lit only when the page is enhanced and that row's level is nonzero; for
        // example, enhanced with footstep level 0 leaves the footstep title dim while protection
        // may be lit.
        var component = on && (foot ? Selection.FootstepLevel : Selection.ProtectionLevel) != 0;
        Title(foot ? FootTitle : LoudTitle, component, foot ? 1.0 : component ? 0.97 : 0.9);
        (foot ? FootDescription : LoudDescription).Foreground = (Brush)FindResource(component ? "Brush.Description" : "Brush.Unselected");
        Sweep(foot ? FootSweep : LoudSweep, component, animate);
        (foot ? FootSlider : LoudSlider).IsEnhanced = component;
    }

    private void Subtitle(bool on)
    {
        // Counts one always-active effect plus one per nonzero level; footstep 2 and protection 0
        // gives 2. When off the text is empty, which collapses the dot on the next line.
        Subline.Text = on ? $"{1 + (Selection.FootstepLevel > 0 ? 1 : 0) + (Selection.ProtectionLevel > 0 ? 1 : 0)} 项音效正在生效" : "";
        StatusDot.Visibility = Subline.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Master(bool on)
    {
        // The argument is replaced, so the drawn state follows Selection.Master rather than the
        // enhanced look.
        on = Selection.Master;
        if (masterDrawn == on) return;
        masterDrawn = on;
        MasterCover.Opacity = 0;
        MasterButton.Background = on ? Brushes.Transparent : (Brush)FindResource("Brush.Accent");
        var color = (Brush)FindResource(on ? "Brush.White" : "Brush.Background");
        MasterLabel.Foreground = MasterTag.Foreground = MasterDot.Fill = color;
        MasterLabel.Text = on ? "关闭音效" : "开启音效";
        MasterTag.Text = on ? "STOP" : "START";
        Breathing();
    }

    /// <summary>
    /// Pulses opacity between 0.86 and 1 every two seconds only while master is off, the page is
    /// visible and motion is allowed; otherwise passing null removes the animation and the base
    /// Opacity shows again.
    /// </summary>
    private void Breathing() => MasterButton.BeginAnimation(OpacityProperty, Selection.Master || !IsVisible || !motionPreference()
        ? null : new DoubleAnimation(0.86, 1, TimeSpan.FromSeconds(2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });

    private void Status(bool on)
    {
        OriginalStatus.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 0 : 1, TimeSpan.FromMilliseconds(80)));
        EnhancedStatus.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(80)));
        OffY.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(on ? -16 : 0, TimeSpan.FromMilliseconds(80)));
        OnY.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(on ? 0 : 16, TimeSpan.FromMilliseconds(80)));
        Subtitle(on);
        StatusDot.Fill = (Brush)FindResource(on ? "Brush.Accent" : "Brush.ConnectionOffText");
    }

    private void Sweep(ScaleTransform transform, bool on, bool animate)
    {
        // Clearing the animation before the direct assignment matters, because a finished
        // animation keeps holding its end value and would hide the assigned ScaleX.
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, animate
            ? new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } }
            : null);
        if (!animate) transform.ScaleX = on ? 1 : 0;
    }

    private void Finish(bool on)
    {
        // Bumping the generation makes an in-flight Animate sequence stop itself on its next tick
        // instead of overwriting the snapped state.
        animationGeneration++;
        animationTimer?.Stop();
        Master(on);
        Title(WindTitle, on, on ? 0.94 : 0.82);
        Component(true, on, false);
        Component(false, on, false);
        AutoLabel.BorderBrush = (Brush)FindResource(on ? "Brush.Accent" : "Brush.Rail");
        AutoLabel.Foreground = (Brush)FindResource(on ? "Brush.Accent" : "Brush.Description");
        Sweep(WindSweep, on, false);
        // Each element has its animation removed first so the assigned value is not hidden by a
        // value an earlier animation still holds.
        BlueLift.BeginAnimation(OpacityProperty, null); BlueLift.Opacity = on ? 1 : 0;
        OriginalBackdrop.BeginAnimation(OpacityProperty, null); OriginalBackdrop.Opacity = on ? 0 : 1;
        BoostBackdrop.BeginAnimation(OpacityProperty, null); BoostBackdrop.Opacity = on ? 1 : 0;
        BoostDrift.BeginAnimation(TranslateTransform.XProperty, null); BoostDrift.X = on ? 0 : -24;
        OriginalStatus.BeginAnimation(OpacityProperty, null); OriginalStatus.Opacity = on ? 0 : 1;
        EnhancedStatus.BeginAnimation(OpacityProperty, null); EnhancedStatus.Opacity = on ? 1 : 0;
        OffY.BeginAnimation(TranslateTransform.YProperty, null); OffY.Y = on ? -16 : 0;
        OnY.BeginAnimation(TranslateTransform.YProperty, null); OnY.Y = on ? 0 : 16;
        Subtitle(on);
        StatusDot.Fill = (Brush)FindResource(on ? "Brush.Accent" : "Brush.ConnectionOffText");
    }

    private void Animate(bool on)
    {
        // The tick handler captures this value to recognise when a later Finish or Animate has
        // replaced it.
        var generation = ++animationGeneration;
        animationTimer?.Stop();
        var watch = Stopwatch.StartNew();
        // Each stage has a name, an offset in milliseconds from the start and an action; turning
        // on spans 600 ms and turning off 540 ms.
        var stages = new[]
        {
            ("button", 0, new Action(() => Master(on))),
            ("wind title + line", on ? 150 : 110, new Action(() =>
            {
                Title(WindTitle, on, on ? 0.94 : 0.82); Sweep(WindSweep, on, true);
                AutoLabel.Foreground = (Brush)FindResource(on ? "Brush.Accent" : "Brush.Description");
                AutoLabel.BorderBrush = (Brush)FindResource(on ? "Brush.Accent" : "Brush.Rail");
            })),
            ("footstep title + line + fill", on ? 270 : 220, new Action(() => Component(true, on, true))),
            ("protection title + line + fill", on ? 390 : 330, new Action(() => Component(false, on, true))),
            ("BOOST + background", on ? 450 : 400, new Action(() =>
            {
                BlueLift.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(150)));
                OriginalBackdrop.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 0 : 1, TimeSpan.FromMilliseconds(150)));
                BoostBackdrop.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(150)));
                BoostDrift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(on ? 0 : -24, TimeSpan.FromMilliseconds(150)));
            })),
            ("status text", on ? 520 : 460, new Action(() => Status(on))),
            ("sequence settled", on ? 600 : 540, new Action(() => { }))
        };
        var next = 0;
        // An 8 ms render-priority timer polls the stopwatch instead of scheduling each stage
        // separately.
        animationTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(8) };
        animationTimer.Tick += (_, _) =>
        {
            // Stops when superseded or when the page is hidden; hiding has already called Finish.
            if (generation != animationGeneration || !IsVisible)
            {
                animationTimer?.Stop();
                return;
            }
            // Ticks can arrive late, so every stage whose offset has passed runs in order; if the
            // last tick ran the 150 ms stage and the next arrives at 400 ms while turning on, the
            // 270 and 390 stages both run.
            while (next < stages.Length && watch.ElapsedMilliseconds >= stages[next].Item2)
            {
                var stage = stages[next++];
                stage.Item3();
                // Reports the stage name, its planned offset and the actual elapsed time, so
                // observers can measure lag.
                AnimationObserved?.Invoke(new(stage.Item1, stage.Item2, watch.Elapsed.TotalMilliseconds));
            }
            // The final stage does nothing itself; it only marks the end for observers before the
            // timer stops.
            if (next == stages.Length) animationTimer?.Stop();
        };
        // The button stage runs at once so the master button reacts without waiting for a tick,
        // and next moves to 1 before Start so it is not run again.
        stages[0].Item3();
        AnimationObserved?.Invoke(new(stages[0].Item1, 0, watch.Elapsed.TotalMilliseconds));
        next = 1;
        animationTimer.Start();
    }
}
