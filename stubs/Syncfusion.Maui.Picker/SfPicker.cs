// Stand-in for Syncfusion.Maui.Picker's SfPicker: keeps its columns and whether it is open (no
// drawing); closing it (IsOpen back to false) raises Closed.
using System.Collections.ObjectModel;

namespace Syncfusion.Maui.Picker;

public class SfPicker : View
{
    public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(
        nameof(IsOpen), typeof(bool), typeof(SfPicker), false, BindingMode.TwoWay,
        propertyChanged: (b, o, n) =>
        {
            if (!(bool)n)
            {
                ((SfPicker)b).Closed?.Invoke(b, EventArgs.Empty);
            }
        });

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public ObservableCollection<PickerColumn> Columns { get; } = new();

    public event EventHandler Closed;

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        foreach (var column in Columns)
        {
            SetInheritedBindingContext(column, BindingContext);
        }
    }
}

public class PickerColumn : BindableObject
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource), typeof(object), typeof(PickerColumn));

    public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(
        nameof(SelectedIndex), typeof(int), typeof(PickerColumn), -1, BindingMode.TwoWay);

    public object ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }
}
