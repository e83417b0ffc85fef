// Stand-in for Shiny.Locations' IGpsManager: access comes from MAUI's location permission, and the
// listener polls the device's fixes from MAUI Essentials' Geolocation (which the host sets), handing
// each new fix to the registered GPS delegates.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Shiny.Locations;

public interface IGpsManager
{
    Task<AccessState> RequestAccess(GpsRequest request);

    Task StartListener(GpsRequest request);

    Task StopListener();
}

public class GpsManager : IGpsManager
{
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    readonly IServiceProvider services;
    readonly ILogger<GpsManager> logger;
    CancellationTokenSource listener;

    public GpsManager(IServiceProvider services, ILogger<GpsManager> logger)
    {
        this.services = services;
        this.logger = logger;
    }

    /// <summary>
    /// The request is ignored here and only when-in-use permission is asked for, whereas Shiny also
    /// asks for background location when the request's BackgroundMode is not None.
    /// </summary>
    public async Task<AccessState> RequestAccess(GpsRequest request)
    {
        var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        return status switch
        {
            PermissionStatus.Granted => AccessState.Available,
            PermissionStatus.Restricted or PermissionStatus.Limited => AccessState.Restricted,
            PermissionStatus.Disabled => AccessState.Disabled,
            PermissionStatus.Denied => AccessState.Denied,
            _ => AccessState.Unknown,
        };
    }

    public Task StartListener(GpsRequest request)
    {
        listener?.Cancel();
        var token = (listener = new CancellationTokenSource()).Token;
        var accuracy = request.Accuracy switch
        {
            GpsAccuracy.Lowest => GeolocationAccuracy.Lowest,
            GpsAccuracy.Low => GeolocationAccuracy.Low,
            GpsAccuracy.Normal => GeolocationAccuracy.Medium,
            GpsAccuracy.High => GeolocationAccuracy.High,
            _ => GeolocationAccuracy.Best,
        };
        // BackgroundMode is ignored here, and polling lasts only while this process runs, unlike
        // Shiny, which sets up background delivery for such a request.
        _ = Task.Run(() => Listen(new GeolocationRequest(accuracy, PollInterval), token));
        return Task.CompletedTask;
    }

    public Task StopListener()
    {
        listener?.Cancel();
        listener = null;
        return Task.CompletedTask;
    }

    async Task Listen(GeolocationRequest request, CancellationToken token)
    {
        DateTimeOffset lastFix = default;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var fix = await Geolocation.Default.GetLocationAsync(request, token);
                if (fix != null && fix.Timestamp != lastFix && !token.IsCancellationRequested)
                {
                    lastFix = fix.Timestamp;
                    var reading = new GpsReading(new Position(fix.Latitude, fix.Longitude), fix.Accuracy ?? 0, fix.Speed ?? 0, fix.Course ?? 0, fix.Timestamp);
                    foreach (var gpsDelegate in services.GetServices<GpsDelegate>())
                        await gpsDelegate.Deliver(reading);
                }
                await Task.Delay(PollInterval, token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "GPS listener: no location fix");
                try { await Task.Delay(PollInterval, token); } catch (OperationCanceledException) { }
            }
        }
    }
}
