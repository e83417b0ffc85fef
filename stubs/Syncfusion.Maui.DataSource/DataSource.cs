// Stand-in for Syncfusion.Maui.DataSource: keeps the grouping the app asks a list for.
using System.Collections.ObjectModel;

namespace Syncfusion.Maui.DataSource;

public class DataSource
{
    public ObservableCollection<GroupDescriptor> GroupDescriptors { get; } = new();
}

public class GroupDescriptor
{
    public string PropertyName { get; set; }
}

/// <summary>
/// One group of items; the XAML names it as the type of a group's template.
/// </summary>
public class GroupResult
{
    public object Key { get; set; }
}
