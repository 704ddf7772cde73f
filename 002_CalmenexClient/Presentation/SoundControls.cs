using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Calmenex.Presentation;

/// <summary>五档滑块（关/轻/标准/较强/强）；刻度与文字由 StepLabels 绘制，不可用的档位标灰。</summary>
public sealed class FiveStepSlider : Slider
{
    public static readonly DependencyProperty UnavailableStepProperty =
        DependencyProperty.Register(nameof(UnavailableStep), typeof(int), typeof(FiveStepSlider), new FrameworkPropertyMetadata(-1));
    public static readonly DependencyProperty IsEnhancedProperty =
        DependencyProperty.Register(nameof(IsEnhanced), typeof(bool), typeof(FiveStepSlider), new FrameworkPropertyMetadata(false));
    /// <summary>
    /// Built once and shared by every slider.
    /// </summary>
    private static readonly ControlTemplate template = Build();

    public FiveStepSlider()
    {
        // Value is kept to whole stops 0 to 4.
        Minimum = 0; Maximum = 4; SmallChange = LargeChange = TickFrequency = 1; IsSnapToTickEnabled = true;
        Background = Brushes.Transparent;
        Template = template;
    }

    public int UnavailableStep { get => (int)GetValue(UnavailableStepProperty); set => SetValue(UnavailableStepProperty, value); }
    public bool IsEnhanced { get => (bool)GetValue(IsEnhancedProperty); set => SetValue(IsEnhancedProperty, value); }

    /// <summary>
    /// A click jumps to the nearest stop. With a width of 210, x = 110 gives 105 / 200 * 4 = 2.1,
    /// so stop 2. Max(1, …) avoids dividing by zero or a negative width. The base handler is not
    /// called, so focus is taken here.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // StepLabels puts step i at 5 + (width - 10) * i / 4.
        Value = Math.Round(Math.Clamp((e.GetPosition(this).X - 5) / Math.Max(1, ActualWidth - 10), 0, 1) * 4);
        Focus();
        e.Handled = true;
    }

    private static ControlTemplate Build()
    {
        var labels = new FrameworkElementFactory(typeof(StepLabels));
        // The template is only StepLabels inside a Border; value, greyed stop and accent reach it
        // through TemplatedParent bindings.
        foreach (var (target, source) in new[] { (StepLabels.ValueProperty, ValueProperty),
            (StepLabels.UnavailableStepProperty, UnavailableStepProperty), (StepLabels.IsEnhancedProperty, IsEnhancedProperty) })
            labels.SetBinding(target, new Binding(source.Name) { RelativeSource = RelativeSource.TemplatedParent });
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { RelativeSource = RelativeSource.TemplatedParent });
        root.AppendChild(labels);
        return new ControlTemplate(typeof(FiveStepSlider)) { VisualTree = root };
    }
}

/// <summary>斜切四边形（左上、右下两角斜切），拉伸铺满所给区域。</summary>
public sealed class Parallelogram : Shape
{
    /// <summary>
    /// Unit square with a slant of a quarter of the width. Stretch.Fill scales it to the element.
    /// </summary>
    private static readonly Geometry shape = Geometry.Parse("M 0.25,0 L 1,0 L 0.75,1 L 0,1 Z");
    static Parallelogram()
    {
        // Frozen because one static geometry serves every instance.
        shape.Freeze();
        StretchProperty.OverrideMetadata(typeof(Parallelogram), new FrameworkPropertyMetadata(Stretch.Fill));
    }
    protected override Geometry DefiningGeometry => shape;
}
