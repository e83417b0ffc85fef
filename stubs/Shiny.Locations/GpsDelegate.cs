// Stand-in for Shiny.Locations.GpsDelegate: receives the listener's readings, passing on only those
// that meet both filters (MinimumDistance and MinimumTime, measured from the last reading passed on).
using Microsoft.Extensions.Logging;

namespace Shiny.Locations;

public abstract class GpsDelegate
{
    GpsReading lastReading;

    protected GpsDelegate(ILogger logger)
    {
    }

    public Distance MinimumDistance { get; set; }

    public TimeSpan? MinimumTime { get; set; }

    protected abstract Task OnGpsReading(GpsReading reading);

    internal Task Deliver(GpsReading reading)
    {
        if (lastReading != null)
        {
            if (MinimumTime != null && reading.Timestamp - lastReading.Timestamp < MinimumTime.Value)
                return Task.CompletedTask;

            if (MinimumDistance != null && Location.CalculateDistance(lastReading.Position.Latitude, lastReading.Position.Longitude,
                    reading.Position.Latitude, reading.Position.Longitude, DistanceUnits.Kilometers) * 1000 < MinimumDistance.TotalMeters)
                return Task.CompletedTask;
        }
        lastReading = reading;
        return OnGpsReading(reading);
    }
}
