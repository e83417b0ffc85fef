/*
 * Declares tide work: fetching predictions for a station between two times, with ShortPull
 * defaulting to true, and a void download of the station list.
 */
namespace BrideZa.Services;

public interface ITideServices
{
    public Task<IEnumerable<Models.TidePrediction>> GetStationTides(Models.NoaaTideStations station, DateTime Starttime, DateTime EndTime, bool ShortPull = true);

    public void DownloadTideStations(Boolean initialStart = false);
}
