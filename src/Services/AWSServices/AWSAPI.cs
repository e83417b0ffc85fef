using System.Text;
using System.Text.Json;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using BrideZa.Models;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace BrideZa.Services.AWSServices;

/// <summary>
/// IAWSInterface over S3 (Constants.S3ServiceURL, path style) and the sign-in provider.
/// The maps bucket holds the map catalogue (available_maps/base_maps.json), the maps
/// (available_maps/FileName), their previews, the announcements (announcements/index.json),
/// the fishing documents (fishing_docs/index.json), the app-managed boundaries
/// (boundaries/index.json), the system waypoints (waypoints/index.json) and uploaded logs (log_uploads/).
/// </summary>
public class AWSAPI : IAWSInterface
{
    // MauiProgram registers this class as transient, so every resolve is a new instance: what
    // callers share is static.
    private static bool _continueInternetCheck;
    private static bool _internetCheckRunning;
    private static bool _lastProbeReached = true;
    private static EventHandler<DownloadStatusEvent> _downloadStatusHandler;

    private readonly ISQLiteDatastore _datastore;

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string MapsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrideZa");

    public AWSAPI(ISQLiteDatastore datastore)
    {
        _datastore = datastore;
    }

    public bool ContinueInternetCheck
    {
        get => _continueInternetCheck;
        set => _continueInternetCheck = value;
    }

    public event EventHandler<DownloadStatusEvent> DownloadStatusHandler
    {
        add => _downloadStatusHandler += value;
        remove => _downloadStatusHandler -= value;
    }

    public AWSCredentials getCredentials()
    {
        return new AnonymousAWSCredentials();
    }

    private AmazonS3Client CreateS3Client()
    {
        return new AmazonS3Client(getCredentials(), new AmazonS3Config
        {
            ServiceURL = App.ConstantsVar.S3ServiceURL,
            ForcePathStyle = true,
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
        });
    }

    private async Task<string> GetS3Text(string key)
    {
        using var s3 = CreateS3Client();
        using var response = await s3.GetObjectAsync(App.ConstantsVar.MapsBucket, key);
        using var reader = new StreamReader(response.ResponseStream);
        return await reader.ReadToEndAsync();
    }

    private void Log(string name, Exception ex)
    {
        App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry { Name = name, Message = ex.Message });
    }

    public bool InternetCheck()
    {
        try
        {
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
                return false;
        }
        catch (Exception)
        {
            // No connectivity service on this platform: the probe decides
        }
        return _lastProbeReached;
    }

    /// <summary>
    /// Probes the storage endpoint every 30 seconds until ContinueInternetCheck is cleared; any HTTP
    /// answer counts as reached. One probe loop runs at a time.
    /// </summary>
    public void RunInternetCheck()
    {
        _continueInternetCheck = true;
        if (_internetCheckRunning)
            return;
        _internetCheckRunning = true;
        Task.Run(async () =>
        {
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(App.ConstantsVar.GeneralTimeout) };
            while (_continueInternetCheck)
            {
                try
                {
                    using var response = await httpClient.GetAsync(App.ConstantsVar.S3ServiceURL);
                    _lastProbeReached = true;
                }
                catch (Exception)
                {
                    _lastProbeReached = false;
                }
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
            _internetCheckRunning = false;
        });
    }

    /// <summary>
    /// Fills what the app ships without: the tide stations (with the offline predictions), the
    /// app-managed boundaries and the system waypoints
    /// </summary>
    public async Task LoadInitialBaseInfo()
    {
        if (!InternetCheck())
            return;
        try
        {
            var stations = await _datastore.GetTideStations();
            if (stations == null || !stations.Any())
                App.TideAPI.DownloadTideStations(true);

            _datastore.AddIfMissing(JsonConvert.DeserializeObject<List<Boundaries>>(await GetS3Text("boundaries/index.json")));

            foreach (var waypoint in JsonConvert.DeserializeObject<List<Waypoint>>(await GetS3Text("waypoints/index.json")))
            {
                waypoint.WayPointType = "SystemCreated";
                await _datastore.AddWayPointIfMissing(waypoint);
            }
        }
        catch (Exception ex)
        {
            Log("Loading base info failed", ex);
        }
    }

    /// <summary>
    /// Asks the licence server whether the subscription in the settings is valid. Only the
    /// server's yes makes it valid; a no marks it invalid; no answer changes nothing and gives false.
    /// </summary>
    public async Task<bool> IsSubscriptionValid(string reason)
    {
        try
        {
            var settings = App.AppSettings ?? await _datastore.GetSetting(1);
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(App.ConstantsVar.GeneralTimeout) };
            var body = JsonSerializer.Serialize(new { settings.UserSub, settings.SubscriptionType, settings.HasPurchasedSub, settings.SubValidationToken, Reason = reason });
            using var response = await httpClient.PostAsync(App.ConstantsVar.SubscriptionURL, new StringContent(body, Encoding.UTF8, "application/json"));

            bool valid = false;
            DateTime expiration = settings.SubExpirationDate;
            if (response.IsSuccessStatusCode)
            {
                using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                valid = answer.RootElement.TryGetProperty("valid", out var validElement) && validElement.ValueKind == JsonValueKind.True;
                if (answer.RootElement.TryGetProperty("expiration", out var expirationElement))
                    expiration = expirationElement.GetDateTime();
            }

            settings.IsSubValid = valid;
            if (valid)
                settings.SubExpirationDate = expiration;
            else
                settings.CheckSubStatus = true;
            await _datastore.UpdateSetting(settings);
            return valid;
        }
        catch (Exception ex)
        {
            Log("Subscription check failed: " + reason, ex);
            return false;
        }
    }

    /// <summary>
    /// Stores the announcements listed in announcements/index.json as chat messages (InsertChatMessage
    /// notifies); the list is kept in local app data for DownloadMissingAnnouncements
    /// </summary>
    public async Task CheckforAnnouncements()
    {
        if (!InternetCheck())
            return;
        string json = await GetS3Text("announcements/index.json");
        File.WriteAllText(Path.Combine(LocalAppData, "announcements.json"), json);
        foreach (var announcement in JsonConvert.DeserializeObject<List<ChatMessage>>(json))
        {
            announcement.Sent = true;
            _datastore.InsertChatMessage(announcement);
        }
    }

    /// <summary>
    /// Downloads each announcement's file that is not yet in local app data as Announcement_(last key segment)
    /// </summary>
    public async Task DownloadMissingAnnouncements()
    {
        string listPath = Path.Combine(LocalAppData, "announcements.json");
        if (!InternetCheck() || !File.Exists(listPath))
            return;
        foreach (var announcement in JsonConvert.DeserializeObject<List<ChatMessage>>(File.ReadAllText(listPath)))
        {
            if (string.IsNullOrEmpty(announcement.S3FileNameKey))
                continue;
            string localPath = Path.Combine(LocalAppData, "Announcement_" + announcement.S3FileNameKey.Split('/').Last());
            if (!File.Exists(localPath))
                await DownloadGenericS3File(announcement.S3FileNameKey, localPath, announcement.S3Bucket);
        }
    }

    /// <summary>
    /// Keeps the fishing document index (a list of FishingDocContainer) in local app data as
    /// fishing_docs.json and downloads each document not yet there as FishingDoc_(FileName)
    /// </summary>
    public async Task DownloadMissingFishingDocs()
    {
        if (!InternetCheck())
            return;
        string json = await GetS3Text("fishing_docs/index.json");
        File.WriteAllText(Path.Combine(LocalAppData, "fishing_docs.json"), json);
        foreach (var container in JsonConvert.DeserializeObject<List<FishingDocContainer>>(json))
        {
            foreach (var document in container.DocumentsList ?? new List<FishingDocument>())
            {
                string localPath = Path.Combine(LocalAppData, "FishingDoc_" + document.FileName);
                if (!File.Exists(localPath))
                    await DownloadGenericS3File(document.S3FileKey, localPath, document.S3Bucket);
            }
        }
    }

    /// <summary>
    /// Refreshes the map catalogue from base_maps.json (kept in MyDocuments/BrideZa); maps new to
    /// the store go to App.NewMapsAdded
    /// </summary>
    public async Task DownloadMapsJson()
    {
        if (!InternetCheck())
            return;
        string json = await GetS3Text("available_maps/base_maps.json");
        Directory.CreateDirectory(MapsFolder);
        File.WriteAllText(Path.Combine(MapsFolder, "base_maps.json"), json);

        var maps = JsonConvert.DeserializeObject<List<MBTileMaps>>(json);
        var storedGUIDs = (await _datastore.GetMapsAsync()).Select(m => m.GUID).ToList();
        if (await _datastore.AddMapIfMissing(maps))
            App.NewMapsAdded.AddRange(maps.Where(m => !storedGUIDs.Contains(m.GUID)));
    }

    /// <summary>
    /// Downloads each map's large preview not yet in local app data as LargePreview_(key)
    /// </summary>
    public async Task DownloadPreviewImages()
    {
        if (!InternetCheck())
            return;
        foreach (var map in await _datastore.GetMapsAsync())
        {
            if (string.IsNullOrEmpty(map.LargeImagePreviewS3Key))
                continue;
            string localPath = Path.Combine(LocalAppData, "LargePreview_" + map.LargeImagePreviewS3Key);
            if (!File.Exists(localPath))
                await DownloadGenericS3File(map.LargeImagePreviewS3Key, localPath, App.ConstantsVar.MapsBucket);
        }
    }

    public async Task<CancellationTokenSource> DownloadGenericS3File(string key, string localPath, string bucket, CancellationTokenSource cts = null, MBTileMaps map = null)
    {
        cts ??= new CancellationTokenSource();
        // The file is written under a name no map file name is part of, so CheckLocalMaps never
        // takes a partial download for a map
        string tempPath = Path.Combine(Path.GetDirectoryName(localPath), ".download-" + Guid.NewGuid());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            using var s3 = CreateS3Client();
            using var response = await s3.GetObjectAsync(new GetObjectRequest { BucketName = bucket, Key = key }, cts.Token);
            long total = response.ContentLength;
            long bytes = 0;
            float reported = -1;
            using (var file = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await response.ResponseStream.ReadAsync(buffer, cts.Token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                    bytes += read;
                    float percent = total > 0 ? bytes * 100f / total : 0;
                    if (map != null && percent - reported >= 1)
                    {
                        reported = percent;
                        RaiseDownloadStatus(map, cts, percent, bytes, total, false);
                    }
                }
            }
            File.Move(tempPath, localPath, true);
            if (map != null)
                RaiseDownloadStatus(map, cts, 100, bytes, total, true);
        }
        catch (Exception ex)
        {
            // Callers read a cancelled token source as a failed download
            cts.Cancel();
            Log("Download failed: " + bucket + "/" + key, ex);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
        return cts;
    }

    private void RaiseDownloadStatus(MBTileMaps map, CancellationTokenSource cts, float percent, long bytes, long total, bool finished)
    {
        _downloadStatusHandler?.Invoke(this, new DownloadStatusEvent
        {
            Name = map.Name,
            MapFile = map,
            Percent = percent,
            Bytes = bytes,
            TotalBytes = total,
            Time = DateTime.Now,
            cancellationToken = cts,
            DownloadFinished = finished
        });
    }

    /// <summary>
    /// The stored session as a user, refreshed with the refresh token once it has expired; the new
    /// tokens are stored as SignInViewModel stores them. Null when not signed in or the refresh failed.
    /// </summary>
    public async Task<CognitoUser> RefreshSignIn(string caller)
    {
        try
        {
            string refreshToken = await SecureStorage.GetAsync("user_refresh_token");
            if (string.IsNullOrEmpty(refreshToken) || !long.TryParse(await SecureStorage.GetAsync("user_token_expiration"), out long expirationTicks))
                return null;
            long.TryParse(await SecureStorage.GetAsync("user_token_issuedtime"), out long issuedTicks);

            var provider = new AmazonCognitoIdentityProviderClient(getCredentials(), RegionEndpoint.USWest2);
            var userPool = new CognitoUserPool(App.ConstantsVar.userPoolID, App.ConstantsVar.clientID, provider, App.ConstantsVar.clientSecret);
            var user = new CognitoUser(await SecureStorage.GetAsync("username"), App.ConstantsVar.clientID, userPool, provider, App.ConstantsVar.clientSecret);
            user.SessionTokens = new CognitoUserSession(await SecureStorage.GetAsync("user.SessionTokens.IdToken"), await SecureStorage.GetAsync("user_token"), refreshToken,
                new DateTime(issuedTicks, DateTimeKind.Utc), new DateTime(expirationTicks, DateTimeKind.Utc));
            if (user.SessionTokens.ExpirationTime > DateTime.UtcNow)
                return user;

            await user.StartWithRefreshTokenAuthAsync(new InitiateRefreshTokenAuthRequest { AuthFlowType = AuthFlowType.REFRESH_TOKEN_AUTH });
            await SecureStorage.SetAsync("user_token", user.SessionTokens.AccessToken);
            await SecureStorage.SetAsync("user_token_issuedtime", user.SessionTokens.IssuedTime.Ticks.ToString());
            await SecureStorage.SetAsync("user_token_expiration", user.SessionTokens.ExpirationTime.Ticks.ToString());
            await SecureStorage.SetAsync("user.SessionTokens.IdToken", user.SessionTokens.IdToken);
            if (App.AppSettings != null)
            {
                App.AppSettings.user_token = user.SessionTokens.AccessToken;
                App.AppSettings.user_token_issuedtime = user.SessionTokens.IssuedTime.Ticks.ToString();
                App.AppSettings.user_token_expiration = user.SessionTokens.ExpirationTime.Ticks.ToString();
                App.AppSettings.IdToken = user.SessionTokens.IdToken;
                await _datastore.UpdateSetting(App.AppSettings);
            }
            return user;
        }
        catch (Exception ex)
        {
            Log("Sign-in refresh failed: " + caller, ex);
            return null;
        }
    }

    /// <summary>
    /// Uploads the logs as JSON to log_uploads/(user sub)/(UTC ticks).json
    /// </summary>
    public async Task UploadLogEntry(IEnumerable<LogEntry> logs)
    {
        if (!InternetCheck())
            return;
        try
        {
            using var s3 = CreateS3Client();
            await s3.PutObjectAsync(new PutObjectRequest
            {
                BucketName = App.ConstantsVar.MapsBucket,
                Key = $"log_uploads/{App.AppSettings?.UserSub}/{DateTime.UtcNow.Ticks}.json",
                ContentBody = JsonConvert.SerializeObject(logs),
                ContentType = "application/json",
                UseChunkEncoding = false
            });
        }
        catch (Exception ex)
        {
            Log("Log upload failed", ex);
        }
    }
}
