// Stand-in for Shiny's AddGps registration: the GPS manager and the delegate that receives its readings.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Shiny.Locations;

namespace Shiny;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddGps<TDelegate>(this IServiceCollection services) where TDelegate : GpsDelegate
    {
        services.TryAddSingleton<IGpsManager, GpsManager>();
        services.TryAddSingleton<TDelegate>();
        services.AddSingleton<GpsDelegate>(sp => sp.GetRequiredService<TDelegate>());
        return services;
    }
}
