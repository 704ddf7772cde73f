/*
 * Draws the five labelled stops of a slider scale: a short tick and a centred label per stop,
 * spread evenly across the width. The stop nearest Value is highlighted. The stop at
 * UnavailableStep uses an "off" brush and gets an extra small caption underneath. Each dependency
 * property is registered with AffectsRender, so changing it re-runs OnRender, which reuses cached
 * FormattedText objects built earlier.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Calmenex.Presentation;

public sealed class StepLabels : FrameworkElement
{
    /// <summary>
    /// The default of -1 matches no stop, so none is drawn as unavailable.
    /// </summary>
    public static readonly DependencyProperty UnavailableStepProperty =
        DependencyProperty.Register(
            nameof(UnavailableStep),
            typeof(int),
            typeof(StepLabels),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));
    public int UnavailableStep
    {
        get => (int)GetValue(UnavailableStepProperty);
        set => SetValue(UnavailableStepProperty, value);
    }
    private static readonly string[] labels = ["关", "轻", "标准", "较强", "强"];
    /// <summary>
    /// The brush is baked into each FormattedText, so the key includes the selection state,
    /// availability and DPI that decide its brush and scaling.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<(int Step, bool Selected, bool Unavailable, double Dpi), FormattedText>
        textCache = [];
    /// <summary>
    /// Keyed by DPI alone, because this caption is drawn only on the unavailable stop, whose brush
    /// is always the "off" brush.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<double, FormattedText> unavailableCache = [];

    /// <summary>
    /// The default of 2.0 selects the middle stop.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(StepLabels),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Only changes the selected stop's tick to the accent brush. Label colours do not depend on
    /// it.
    /// </summary>
    public static readonly DependencyProperty IsEnhancedProperty =
        DependencyProperty.Register(
            nameof(IsEnhanced),
            typeof(bool),
            typeof(StepLabels),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public bool IsEnhanced
    {
        get => (bool)GetValue(IsEnhancedProperty);
        set => SetValue(IsEnhancedProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var fontFamily = (FontFamily)FindResource("Font.Chinese");
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int i = 0; i < 5; i++)
        {
            // Math.Round rounds halves to even, so a Value of 1.5 selects stop 2 and 2.5 also
            // selects stop 2.
            var selected = i == (int)Math.Round(Value);
            // Stops keep 5 units in from each edge. For a width of 210 they fall at 5, 55, 105,
            // 155 and 205. Widths under 10 put every stop at 5.
            double x = 5 + Math.Max(0, ActualWidth - 10) * i / 4;
            // Unavailability wins over selection in the label colour.
            var brush = (Brush)FindResource(i == UnavailableStep
                ? "Brush.ConnectionOffText" : selected ? "Brush.White" : "Brush.Unselected");
            var mark = (Brush)FindResource(selected && IsEnhanced ? "Brush.Accent" : selected
                ? "Brush.White" : "Brush.Rail");
            // A 6-unit tick at the top. The label starts at y 10 and the unavailable caption at y
            // 24.
            dc.DrawLine(new Pen(mark, 1), new System.Windows.Point(x, 0), new System.Windows.Point(x, 6));
            var key = (i, selected, i == UnavailableStep, pixelsPerDip);
            if (!textCache.TryGetValue(key, out var text))
            {
                text = new FormattedText(
                    labels[i],
                    System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
                    FlowDirection.LeftToRight,
                    new Typeface(fontFamily, FontStyles.Normal,
                        FontWeights.Normal, FontStretches.Normal),
                    12,
                    brush,
                    pixelsPerDip);
                textCache.Add(key, text);
            }
            // Centred horizontally on the tick using the measured text width.
            dc.DrawText(text, new System.Windows.Point(x - text.Width / 2, 10));
            if (i == UnavailableStep)
            {
                if (!unavailableCache.TryGetValue(pixelsPerDip, out var unavailableText))
                {
                    unavailableText = new FormattedText(
                        "不可用",
                        System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
                        FlowDirection.LeftToRight,
                        new Typeface(fontFamily, FontStyles.Normal,
                            FontWeights.Normal, FontStretches.Normal),
                        9,
                        brush,
                        pixelsPerDip);
                    unavailableCache.Add(pixelsPerDip, unavailableText);
                }
                dc.DrawText(unavailableText, new System.Windows.Point(x - unavailableText.Width / 2, 24));
            }
        }
    }
}
