using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;
using BrideZa.Models;

namespace BrideZa.Services.AWSServices;

/// <summary>
/// The app's cloud jobs: connectivity, files kept in S3 (map catalogue and maps, previews,
/// announcements, fishing documents, log uploads), sign-in refresh and the subscription check
/// </summary>
public interface IAWSInterface
{
    /// <summary>
    /// Keeps the background connectivity probe running; cleared when the app sleeps
    /// </summary>
    public bool ContinueInternetCheck { get; set; }

    /// <summary>
    /// Progress of map downloads
    /// </summary>
    public event EventHandler<DownloadStatusEvent> DownloadStatusHandler;

    /// <summary>
    /// True when the device is online and the last probe reached the storage endpoint
    /// </summary>
    public bool InternetCheck();
    public void RunInternetCheck();
    public Task LoadInitialBaseInfo();
    public Task<bool> IsSubscriptionValid(string reason);
    public Task CheckforAnnouncements();
    public Task DownloadMissingAnnouncements();
    public Task DownloadMissingFishingDocs();
    public Task DownloadMapsJson();
    public Task DownloadPreviewImages();

    /// <summary>
    /// Downloads bucket/key to localPath. Returns the token source, cancelled when the download
    /// failed or was cancelled.
    /// </summary>
    public Task<CancellationTokenSource> DownloadGenericS3File(string key, string localPath, string bucket, CancellationTokenSource cts = null, MBTileMaps map = null);
    public Task<CognitoUser> RefreshSignIn(string caller);
    public AWSCredentials getCredentials();
    public Task UploadLogEntry(IEnumerable<LogEntry> logs);
}
