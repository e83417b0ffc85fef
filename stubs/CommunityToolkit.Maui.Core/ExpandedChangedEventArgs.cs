// Stand-in for CommunityToolkit.Maui.Core's ExpandedChangedEventArgs: the Expander's new state.
namespace CommunityToolkit.Maui.Core;

public class ExpandedChangedEventArgs : EventArgs
{
    public ExpandedChangedEventArgs(bool isExpanded)
    {
        IsExpanded = isExpanded;
    }

    public bool IsExpanded { get; }
}
