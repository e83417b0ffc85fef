/*
 * Declares weather lookups by latitude and longitude: historical at a time, current, extended over
 * numberOfDays (default 7) and NOAA, plus a void log refresh.
 */
namespace BrideZa.Services;

public interface WeatherInterface
{
    public Task<Models.WeatherEntry> GetHistoricalWeather(double lat, double lng, DateTime time);
    public Task<Models.WeatherEntry> GetCurrentWeather(double lat, double lng);
    public Task<Models.WeatherEntry> GetExtendedWeather(double lat, double lng, int numberOfDays = 7);
    public Task<Models.NOAAWeather> GetNOAAWeather(double lat, double lng);
    public void UpdateLogWeather();
}
