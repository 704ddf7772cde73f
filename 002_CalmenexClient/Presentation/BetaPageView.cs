/*
 * Builds fixed-layout pages on a clipped 1120 by 700 canvas held in a root grid, with factory
 * helpers that style elements by resource key and a placement helper that positions each one.
 * Derived pages create text, buttons, rules and tags through the helpers and pass them to At to
 * show them. A separate horizontal dot-and-label indicator switches its colors, text and
 * accessible name between two states.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Calmenex.Presentation;

/// <summary>Common fixed-size page root with a clipped canvas and shared element factories.</summary>
internal abstract class BetaPageView : UserControl
{
    protected readonly Grid Root = new();
    protected readonly Canvas Body = new();

    protected BetaPageView(string? backdrop)
    {
        Body.Width = 1120; Body.Height = 700; Body.ClipToBounds = true;
        // The theme must be merged before any FindResource call, including those in derived
        // constructors, because each helper looks up its style by key and the lookup throws when
        // the key is missing.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Calmenex.Client;component/Presentation/PagesTheme.xaml", UriKind.Relative) });
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
        Content = Root;
        Root.Children.Add(Body);
        // A null backdrop adds no ghost text; any other value sits at top 345, with left 392 for
        // "SETTINGS" and 570 for every other value.
        if (backdrop is not null)
        {
            var ghost = Text(backdrop, "Text.Backdrop");
            At(ghost, backdrop == "SETTINGS" ? 392 : 570, 345);
        }
    }

    /// <summary>
    /// Pass each element only once: it is added to Body.Children, and adding an element that is
    /// already a child throws.
    /// </summary>
    protected T At<T>(T element, double left, double top) where T : UIElement
    {
        Canvas.SetLeft(element, left); Canvas.SetTop(element, top); Body.Children.Add(element); return element;
    }

    protected TextBlock Text(string text, string style = "Text.Body", double? size = null)
    {
        var label = new TextBlock { Text = text, Style = (Style)FindResource(style), TextWrapping = TextWrapping.Wrap };
        if (size is not null) label.FontSize = size.Value;
        return label;
    }

    protected ContentControl Description(string text, double left, double top, double width = 900)
    {
        var label = Text(text, "Text.Description");
        // The description's content box is narrower than its drawing; for example, the default
        // width of 900 caps the text at 886.
        label.MaxWidth = width - 14;
        var drawing = new ContentControl { Style = (Style)FindResource("Description"), Content = label };
        return At(drawing, left, top);
    }

    protected Button Button(string caption, string name, string style = "Button.Text", double width = 0)
    {
        var button = new Button { Content = caption, Name = name, Style = (Style)FindResource(style) };
        // The caption becomes the accessible name and the name becomes the automation id, so UI
        // automation finds each button by what was passed here.
        AutomationProperties.SetName(button, caption);
        AutomationProperties.SetAutomationId(button, name);
        if (width > 0) button.Width = width;
        return button;
    }

    protected void Line(double top, double left = 74, double width = 972)
    {
        var line = new Rectangle { Height = 1, Width = width, Fill = (Brush)FindResource("Brush.Line"), IsHitTestVisible = false };
        At(line, left, top);
    }

    protected ContentControl PageTag(string text, double left = 74, double top = 132)
    {
        var tag = new ContentControl { Content = text, Style = (Style)FindResource("Label.Parallelogram") };
        return At(tag, left, top);
    }

    protected void SetMessage(TextBlock target, string? value)
    {
        // Null and empty values collapse the target so it takes no layout space, and null is
        // stored as empty text.
        target.Text = value ?? ""; target.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>Colored dot and label showing the 已连接游戏 / 未连接游戏 state.</summary>
public sealed class GameConnectionLine : StackPanel
{
    private readonly Brush green;
    private readonly Brush gray;
    private readonly Ellipse dot = new() { Width = 8, Height = 8, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock text = new() { FontSize = 14 };

    public GameConnectionLine()
    {
        Orientation = Orientation.Horizontal;
        green = new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84));
        gray = new SolidColorBrush(Color.FromRgb(0x6B, 0x71, 0x78));
        // Frozen brushes are read-only and shareable; Present swaps between these two instances
        // instead of allocating new ones.
        green.Freeze(); gray.Freeze();
        text.FontFamily = new FontFamily("/Calmenex.Client;component/Presentation/Fonts/#Noto Sans SC");
        Children.Add(dot);
        Children.Add(text);
        Present(false);
    }

    public void Present(bool connected)
    {
        dot.Fill = connected ? green : gray;
        text.Text = connected ? "已连接游戏" : "未连接游戏";
        text.Foreground = connected ? green : gray;
        // The accessible name follows the label, so assistive tools announce the same state that
        // is shown.
        AutomationProperties.SetName(this, text.Text);
    }
}
