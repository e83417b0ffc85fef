// Stand-in for CommunityToolkit.Maui's Toast: Show prints the text on the console, where the
// host shows what a phone would put on screen.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts;

public class Toast
{
    string text;

    public static Toast Make(string message, ToastDuration duration = ToastDuration.Short, double fontSize = 14)
    {
        return new Toast { text = message };
    }

    public Task Show(CancellationToken token = default)
    {
        Console.WriteLine("Toast: " + text);
        return Task.CompletedTask;
    }
}
