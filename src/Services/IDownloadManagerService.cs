using BrideZa.Models;

namespace BrideZa.Services;

/// <summary>
/// Downloads the maps of a recommendation list, at most three at a time, and reports their progress
/// </summary>
public interface IDownloadManagerService
{
    public event EventHandler<DownloadProgressEventArgs>? DownloadProgressChanged;
    public event EventHandler<DownloadCompletedEventArgs>? DownloadCompleted;
    public event EventHandler<DownloadErrorEventArgs>? DownloadError;

    public Task StartRecommendationDownload(MapRecommendationLists recommendation);
    public Task CancelDownload(string mapGuid);
    public Task CancelAllDownloads();
    public bool IsDownloading(string mapGuid);
    public List<DownloadInfo> GetActiveDownloads();
    public DownloadInfo? GetDownloadInfo(string mapGuid);
}
