using BrideZa.Models;

namespace BrideZa.Views;

/// <summary>
/// Hands an error to the app's log handler, named after the user it happened to.
/// </summary>
public static class LogEventsCtl
{
    public static void LogError(string userName, string message)
    {
        App.ApplicationLogHandler?.Invoke(null, new ApplicationLogEntry { Name = userName, Message = message, Date = DateTime.Now });
    }
}
