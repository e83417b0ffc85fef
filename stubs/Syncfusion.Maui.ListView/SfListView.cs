// Stand-in for Syncfusion.Maui.ListView's SfListView: keeps its items, templates and settings
// (no drawing). Loaded follows the view's own Loaded.
namespace Syncfusion.Maui.ListView;

public class SfListView : View
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource), typeof(object), typeof(SfListView));

    public SfListView()
    {
        base.Loaded += (s, e) => Loaded?.Invoke(this, new ListViewLoadedEventArgs());
    }

    public object ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public double ItemSize { get; set; }

    public double ItemSpacing { get; set; }

    public int ColumnCount { get; set; }

    public SelectionMode SelectionMode { get; set; }

    public AutoFitMode AutoFitMode { get; set; }

    public bool IsStickyGroupHeader { get; set; }

    public bool AllowGroupExpandCollapse { get; set; }

    public Syncfusion.Maui.DataSource.DataSource DataSource { get; set; }

    public DataTemplate GroupHeaderTemplate { get; set; }

    public DataTemplate ItemTemplate { get; set; }

    public new event EventHandler<ListViewLoadedEventArgs> Loaded;

    /// <summary>
    /// The body is empty here, whereas Syncfusion's SfListView collapses every group when this is
    /// called.
    /// </summary>
    public void CollapseAll()
    {
    }
}

public enum SelectionMode
{
    None,
    Multiple
}

public enum AutoFitMode
{
    DynamicHeight
}

public class ListViewLoadedEventArgs : EventArgs
{
}

public class GroupExpandCollapseChangedEventArgs : EventArgs
{
}
