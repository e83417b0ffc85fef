// Stand-in for CommunityToolkit.Maui.Core's PopupClosedEventArgs: what Popup.Close was given.
namespace CommunityToolkit.Maui.Core;

public class PopupClosedEventArgs : EventArgs
{
    public PopupClosedEventArgs(object result)
    {
        Result = result;
    }

    public object Result { get; }
}
