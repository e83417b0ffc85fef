// Stand-in for CommunityToolkit.Maui's Popup: a view that keeps what is set and draws nothing.
// Page.ShowPopup makes it a logical child of the page; Close takes it off again and raises Closed
// with the result it was given.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    public Color Color { get; set; }

    public Size Size { get; set; }

    public bool CanBeDismissedByTappingOutsideOfPopup { get; set; }

    public event EventHandler<PopupClosedEventArgs> Closed;

    public void Close() => Close(null);

    public void Close(object result)
    {
        (Parent as Page)?.RemoveLogicalChild(this);
        Closed?.Invoke(this, new PopupClosedEventArgs(result));
    }
}

public static class PopupExtensions
{
    public static void ShowPopup(this Page page, Popup popup)
    {
        page.AddLogicalChild(popup);
    }
}
