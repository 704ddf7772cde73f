/*
 * Connects a page-level guide and entry points to the shell window. One object enables the shell's
 * debug tool and routes its requests to an open action until it is disposed. A two-step guide
 * overlay is driven from outside: ShowStep sets the step text, and each Present call refreshes the
 * output list and button states and cuts a highlight hole around a target control. The overlay
 * reports user actions only through its events. A chrome adapter hides navigation and, while
 * locked, turns a window close or Alt+F4 into hiding the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Calmenex.BetaDebug;
using Path = System.Windows.Shapes.Path;

namespace Calmenex.Presentation;

/// <summary>Offers the diagnostics window through the shell's debug tool entry while this object is alive.</summary>
internal sealed class BetaFeedbackEntry : IDisposable
{
    private readonly ShellWindow shell;
    private readonly Action open;
    private readonly bool previous;

    internal BetaFeedbackEntry(ShellWindow shell, BetaDebugController controller)
        : this(shell, controller.ShowWindow)
    {
    }

    internal BetaFeedbackEntry(ShellWindow shell, Action open)
    {
        this.shell = shell;
        this.open = open;
        // The shell's earlier availability is kept so that Dispose restores it instead of forcing
        // it off.
        previous = shell.DebugToolAvailable;
        shell.DebugToolAvailable = true;
        shell.DebugToolRequested += Open;
    }

    internal void Open()
    {
        // Invoke runs open synchronously on the shell's UI thread, so a request raised from
        // another thread waits until opening returns.
        shell.Dispatcher.Invoke(open);
    }

    public void Dispose()
    {
        shell.DebugToolRequested -= Open;
        shell.DebugToolAvailable = previous;
    }
}

/// <summary>Half-transparent two-step guide over the page content that highlights the control to use next.</summary>
internal sealed class TutorialOverlay : BetaPageView
{
    private readonly Path shade;
    private readonly Rectangle highlight;
    private readonly Border card;
    private readonly TextBlock number;
    private readonly TextBlock title;
    private readonly TextBlock instruction;
    private readonly TextBlock status;
    private readonly TextBlock message;
    private readonly StackPanel contents = new();
    private string? selected;
    /// <summary>
    /// This is true while Present rewrites ItemsSource and SelectedItem, so the SelectionChanged
    /// handler does not report those programmatic changes as user requests.
    /// </summary>
    private bool projecting;

    internal int Step { get; private set; } = 1;

    internal ComboBox Headphones { get; }

    internal Button Next { get; }

    internal Button Skip { get; }

    internal Button RepairNames { get; }

    internal Rect HighlightBounds { get; private set; } = Rect.Empty;

    private BetaOutputChoice[] choices = [];

    internal event Action RepairNamesRequested;

    internal bool ConnectionSeen { get; private set; }

    internal event Action NextRequested;

    internal event Action SkipRequested;

    internal event Action<string> OutputRequested;

    internal TutorialOverlay()
        : base(null)
    {
        // The shade is added first, so the highlight and card added after it draw above it on the
        // canvas.
        shade = At(new Path { Fill = new SolidColorBrush(Color.FromArgb(166, 8, 9, 10)) }, 0, 0);
        highlight = At(new Rectangle
        {
            Stroke = (System.Windows.Media.Brush)FindResource("Brush.Accent"),
            StrokeThickness = 2,
            IsHitTestVisible = false
        }, 0, 0);
        card = At(new Border { Style = (Style)FindResource("Dialog.Panel"), Width = 510, Child = contents }, 560, 168);
        number = Text("01 / 02", "Text.LatinLabel", 18);
        number.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Accent");
        number.Margin = new Thickness(0, 0, 0, 12);
        contents.Children.Add(number);
        title = Text("设置游戏", "Text.Title", 38);
        title.Margin = new Thickness(0, 0, 0, 18);
        contents.Children.Add(title);
        instruction = Text("在三角洲里：设置 → 声音 → 输出设备 → 选 calmenex（游戏里选这个）（没有这一项时，选名字里带 VB-Audio 的那一项（不要选 16 Ch））", "Text.Description", 16);
        instruction.Margin = new Thickness(0, 0, 0, 22);
        contents.Children.Add(instruction);
        Headphones = new ComboBox { Name = "GuideHeadphones", Style = (Style)FindResource("ComboBox"), HorizontalAlignment = HorizontalAlignment.Stretch };
        Headphones.ItemContainerStyle = (Style)FindResource("ComboBox.Item");
        // The template shows each entry's Name, while SelectedItem remains the whole
        // BetaOutputChoice that carries its Id.
        FrameworkElementFactory name = new(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(BetaOutputChoice.Name)));
        name.SetValue(TextBlock.ForegroundProperty, (System.Windows.Media.Brush)FindResource("Brush.White"));
        name.SetValue(TextBlock.FontFamilyProperty, (System.Windows.Media.FontFamily)FindResource("Font.Chinese"));
        Headphones.ItemTemplate = new DataTemplate { VisualTree = name };
        AutomationProperties.SetName(Headphones, "实体耳机");
        Headphones.SelectionChanged += (_, _) =>
        {
            // Only a user selection raises OutputRequested, with the chosen Id. A cleared
            // selection gives a null item and raises nothing.
            if (!projecting && Headphones.SelectedItem is BetaOutputChoice choice)
            {
                OutputRequested?.Invoke(choice.Id);
            }
        };
        contents.Children.Add(Headphones);
        status = Text("○ 等待游戏声音…", "Text.Description", 15);
        status.Margin = new Thickness(0, 22, 0, 18);
        contents.Children.Add(status);
        message = Text(string.Empty, "Text.Description", 14);
        message.Margin = new Thickness(0, 0, 0, 16);
        contents.Children.Add(message);
        RepairNames = Button("修复设备名称", "GuideRepairCableNames", "Button.Text");
        RepairNames.HorizontalAlignment = HorizontalAlignment.Left;
        RepairNames.Margin = new Thickness(0, 0, 0, 12);
        RepairNames.Click += (_, _) => RepairNamesRequested?.Invoke();
        contents.Children.Add(RepairNames);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Skip = Button("稍后再说", "GuideSkip");
        Skip.Margin = new Thickness(0, 0, 25, 0);
        Skip.Click += (_, _) => SkipRequested?.Invoke();
        actions.Children.Add(Skip);
        Next = Button("下一步", "GuideNext", "Button.Primary", 150);
        Next.Click += (_, _) => NextRequested?.Invoke();
        actions.Children.Add(Next);
        contents.Children.Add(actions);
        ShowStep(1, false);
    }

    internal void ShowStep(int step, bool connectionSeen)
    {
        // Out-of-range steps are clamped; for example, 0 shows step 1 and 5 shows step 2, and the
        // counter reads "01 / 02" or "02 / 02".
        Step = Math.Clamp(step, 1, 2);
        ConnectionSeen = connectionSeen;
        number.Text = Step.ToString("00") + " / 02";
        title.Text = Step == 1 ? "设置游戏" : "开启音效";
        instruction.Text = Step == 1 ? "在三角洲里：设置 → 声音 → 输出设备 → 选 calmenex（游戏里选这个）（没有这一项时，选名字里带 VB-Audio 的那一项（不要选 16 Ch））" : "点击主界面的“开启音效”，引导就完成了。";
        Headphones.Visibility = status.Visibility = Step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Next.Visibility = Step == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void Present(BetaPagesState state, bool busy, bool connectionSeen, string notice, FrameworkElement target, FrameworkElement host)
    {
        ConnectionSeen = connectionSeen;
        // Only physically verified outputs are offered. A selected id that matches none of them
        // leaves the combo box with no selection.
        var next = state.Outputs.Where(x => x.PhysicalVerified).ToArray();
        // Records compare by value, so the list is rebuilt only when an entry's fields or order
        // change or when the selected id differs.
        if (!choices.SequenceEqual(next) || selected != state.SelectedOutput)
        {
            projecting = true;
            choices = next;
            selected = state.SelectedOutput;
            Headphones.ItemsSource = next;
            Headphones.SelectedItem = next.FirstOrDefault(x => x.Id == selected);
            projecting = false;
        }
        Headphones.IsEnabled = !busy && state.CanSelectOutput;
        Next.IsEnabled = !busy && connectionSeen;
        Skip.IsEnabled = !busy;
        RepairNames.Visibility = Step == 1 && state.View.Cable.Status.CanRestoreNames ? Visibility.Visible : Visibility.Collapsed;
        RepairNames.IsEnabled = !busy && state.View.Cable.Status.CanRestoreNames;
        status.Text = connectionSeen ? "✓ 连接成功" : "○ 等待游戏声音…";
        status.Foreground = (System.Windows.Media.Brush)FindResource(connectionSeen ? "Brush.Accent" : "Brush.Description");
        SetMessage(message, notice);
        Rect bounds = Rect.Empty;
        // A hidden or zero-sized target leaves the bounds empty, which hides the highlight and
        // shades the whole band.
        if (target is not null && target.IsVisible && target.ActualWidth > 0 && target.ActualHeight > 0)
        {
            try
            {
                // TransformToAncestor throws InvalidOperationException when host is not an
                // ancestor of target; that case is treated as having no target.
                bounds = target.TransformToAncestor(host).TransformBounds(new Rect(0, 0, target.RenderSize.Width, target.RenderSize.Height));
                // For example, a 100 by 40 target at (200, 76) grows to (194, 70) at 112 by 52.
                // Clipping to the band that starts at y 74 gives (194, 74) at 112 by 48. A target
                // entirely outside the band yields Empty.
                bounds.Inflate(6, 6);
                bounds.Intersect(new Rect(0, 74, 1120, 700));
            }
            catch (InvalidOperationException)
            {
                bounds = Rect.Empty;
            }
        }
        HighlightBounds = bounds;
        highlight.Visibility = bounds.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        if (!bounds.IsEmpty)
        {
            Canvas.SetLeft(highlight, bounds.Left);
            Canvas.SetTop(highlight, bounds.Top);
            highlight.Width = bounds.Width;
            highlight.Height = bounds.Height;
        }
        // Exclude removes the highlight rectangle from the shade, so the target is left unshaded
        // and uncovered.
        shade.Data = bounds.IsEmpty
            ? new RectangleGeometry(new Rect(0, 74, 1120, 700))
            : new CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 74, 1120, 700)), new RectangleGeometry(bounds));
        // The card moves to x 74 when the highlight starts right of 560, which keeps the card and
        // the highlight on opposite sides.
        Canvas.SetLeft(card, !bounds.IsEmpty && bounds.Left > 560 ? 74 : 560);
        Canvas.SetTop(card, Step == 1 ? 168 : 206);
    }
}

/// <summary>Adapts the shell action rail and modal exit routes to the current 指南 phase.</summary>
internal sealed class BetaPageChrome : IDisposable
{
    private readonly ShellWindow shell;
    private readonly FrameworkElement navigation;
    private readonly Button tutorial;
    private readonly Button close;
    private readonly System.Windows.Controls.MenuItem exit;
    private bool locked;
    private bool disposed;

    internal bool CanExit => !locked;

    internal BetaPageChrome(ShellWindow shell)
    {
        this.shell = shell;
        // Each Single throws if its element is missing or duplicated, so construction fails when
        // the shell's names, captions or accessible names differ from these.
        navigation = (FrameworkElement)((RadioButton)shell.FindName("SoundTab")).Parent;
        Canvas rail = ((Grid)shell.FindName("ShellRoot")).Children.OfType<Canvas>().Single();
        tutorial = rail.Children.OfType<Button>().Single(b => b.Content as string == "使用教程");
        close = rail.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<Button>())
            .Single(b => AutomationProperties.GetName(b) == "收到托盘");
        exit = shell.TrayMenu.Items.OfType<System.Windows.Controls.MenuItem>().Single(m => m.Header as string == "退出");
        shell.Closing += GuardClosing;
        shell.PreviewKeyDown += GuardKey;
    }

    internal void Apply(bool onlyBrand, bool cannotClose, bool modal = false)
    {
        // onlyBrand controls the visibility of navigation and the tutorial button, and modal only
        // disables them.
        navigation.Visibility = tutorial.Visibility = onlyBrand ? Visibility.Collapsed : Visibility.Visible;
        navigation.IsEnabled = tutorial.IsEnabled = !modal;
        locked = cannotClose;
        close.IsEnabled = true;
        exit.IsEnabled = !cannotClose;
    }

    private void GuardClosing(object sender, CancelEventArgs e)
    {
        if (!locked)
        {
            return;
        }
        // While locked, closing is cancelled and the window is hidden instead.
        e.Cancel = true;
        shell.Hide();
    }

    private void GuardKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Alt+F4 arrives as Key.System with the real key in SystemKey, so both are checked. While
        // locked, it is marked handled and hides the window.
        if (locked && (e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key) == System.Windows.Input.Key.F4 && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0)
        {
            e.Handled = true;
            shell.Hide();
        }
    }

    public void Dispose()
    {
        // The disposed flag makes a repeat Dispose do nothing, so the handlers are removed only
        // once.
        if (disposed) return;
        disposed = true;
        shell.Closing -= GuardClosing;
        shell.PreviewKeyDown -= GuardKey;
        // Apply(false, false) shows navigation again, enables the tray exit item and unlocks
        // closing.
        Apply(false, false);
    }
}
