// Stand-in for Syncfusion.Maui.Core's ConfigureSyncfusionCore: the stand-in controls draw nothing
// and need no handlers.
namespace Syncfusion.Maui.Core.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder ConfigureSyncfusionCore(this MauiAppBuilder builder) => builder;
}
