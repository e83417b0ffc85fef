// Stand-in for CommunityToolkit.Maui.Core's ToastDuration (the one value the app uses).
namespace CommunityToolkit.Maui.Core;

public enum ToastDuration
{
    Short
}
