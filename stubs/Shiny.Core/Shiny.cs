// Stand-in for Shiny's core (Shiny.Core, Shiny.Hosting.Maui): the hosting call, access states and the
// Android foreground-service hook. Here the services live in the MAUI container alone.
using AndroidX.Core.App;

namespace Shiny;

public enum AccessState
{
    Unknown,
    NotSupported,
    Disabled,
    Restricted,
    Denied,
    Available,
}

/// <summary>
/// Lets a delegate shape the notification of the Android foreground service that runs it.
/// </summary>
public interface IAndroidForegroundServiceDelegate
{
    void Configure(NotificationCompat.Builder builder);
}

public static class MauiAppBuilderExtensions
{
    public static MauiAppBuilder UseShiny(this MauiAppBuilder builder) => builder;
}
