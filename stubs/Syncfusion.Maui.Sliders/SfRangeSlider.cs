// Stand-in for Syncfusion.Maui.Sliders' SfRangeSlider: keeps its range (no drawing) and raises
// ValueChanged whenever RangeStart or RangeEnd changes, by a drag or by code.
namespace Syncfusion.Maui.Sliders;

public class SfRangeSlider : View
{
    public static readonly BindableProperty MinimumProperty = BindableProperty.Create(
        nameof(Minimum), typeof(double), typeof(SfRangeSlider), 0d);

    public static readonly BindableProperty MaximumProperty = BindableProperty.Create(
        nameof(Maximum), typeof(double), typeof(SfRangeSlider), 1d);

    /// <summary>
    /// Nothing here coerces the values, so RangeStart and RangeEnd can leave Minimum..Maximum or
    /// cross each other, while Syncfusion's SfRangeSlider keeps its range inside those bounds.
    /// </summary>
    public static readonly BindableProperty RangeStartProperty = BindableProperty.Create(
        nameof(RangeStart), typeof(double), typeof(SfRangeSlider), 0d, BindingMode.TwoWay, propertyChanged: OnRangeChanged);

    public static readonly BindableProperty RangeEndProperty = BindableProperty.Create(
        nameof(RangeEnd), typeof(double), typeof(SfRangeSlider), 1d, BindingMode.TwoWay, propertyChanged: OnRangeChanged);

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double RangeStart
    {
        get => (double)GetValue(RangeStartProperty);
        set => SetValue(RangeStartProperty, value);
    }

    public double RangeEnd
    {
        get => (double)GetValue(RangeEndProperty);
        set => SetValue(RangeEndProperty, value);
    }

    public bool ShowLabels { get; set; }

    public bool ShowTicks { get; set; }

    public event EventHandler<RangeSliderValueChangedEventArgs> ValueChanged;

    static void OnRangeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var slider = (SfRangeSlider)bindable;
        slider.ValueChanged?.Invoke(slider, new RangeSliderValueChangedEventArgs(slider.RangeStart, slider.RangeEnd));
    }
}

public class RangeSliderValueChangedEventArgs : EventArgs
{
    public RangeSliderValueChangedEventArgs(double newRangeStart, double newRangeEnd)
    {
        NewRangeStart = newRangeStart;
        NewRangeEnd = newRangeEnd;
    }

    public double NewRangeStart { get; }

    public double NewRangeEnd { get; }
}
