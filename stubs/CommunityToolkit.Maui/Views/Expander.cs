// Stand-in for CommunityToolkit.Maui's Expander: keeps Header, Content and IsExpanded (no drawing)
// and raises ExpandedChanged whenever IsExpanded changes, as a tap on the header would.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Views;

public class Expander : ContentView
{
    public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(
        nameof(IsExpanded), typeof(bool), typeof(Expander), false,
        propertyChanged: (b, o, n) => ((Expander)b).ExpandedChanged?.Invoke(b, new ExpandedChangedEventArgs((bool)n)));

    View header;

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    /// <summary>
    /// Header is a plain property here, so it cannot take a binding; the toolkit's Expander
    /// declares it as a bindable property.
    /// </summary>
    public View Header
    {
        get => header;
        set
        {
            if (header != null)
            {
                RemoveLogicalChild(header);
            }
            header = value;
            if (header != null)
            {
                AddLogicalChild(header);
                SetInheritedBindingContext(header, BindingContext);
            }
        }
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (header != null)
        {
            SetInheritedBindingContext(header, BindingContext);
        }
    }

    public event EventHandler<ExpandedChangedEventArgs> ExpandedChanged;
}
