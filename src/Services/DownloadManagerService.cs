/*
 * Coordinates map downloads for a recommendation. StartRecommendationDownload loads the local maps
 * and handles the two special names by toggling LoadOnMap. For any other name it disables every
 * map, processes each recommended map in parallel and saves the recommended base map style.
 * StartMapDownload registers a DownloadInfo under the map GUID in a shared concurrent dictionary,
 * waits for one of three semaphore slots, pulls the file from S3 through the AWS service, checks
 * it and marks the map downloaded. Progress from the AWS service's status event is matched to that
 * dictionary by GUID and raised again, and cancellation and Dispose act through each entry's
 * CancellationTokenSource.
 */
using BrideZa.Models;
using BrideZa.Services.AWSServices;
using System.Collections.Concurrent;

namespace BrideZa.Services;

/// <summary>
/// Information about an active download operation
/// </summary>
public class DownloadInfo
{
    public string MapGuid { get; set; } = null!;
    public string MapName { get; set; } = null!;
    /// <summary>
    /// A percentage, copied from the AWS event's Percent during the download and set to 100 on
    /// completion.
    /// </summary>
    public double Progress { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>
    /// Starts as Pending and becomes Downloading once a semaphore slot is held, then Completed,
    /// Failed or Cancelled; CancelDownload can also set Cancelled directly.
    /// </summary>
    public DownloadStatus Status { get; set; }
    public DateTime StartTime { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Cancelling it ends a pending semaphore wait and is passed on to the S3 download; it is
    /// disposed in Dispose, or at once when TryAdd rejects a duplicate GUID.
    /// </summary>
    public CancellationTokenSource? CancellationTokenSource { get; set; }
}

/// <summary>
/// Event arguments for download progress updates
/// </summary>
public class DownloadProgressEventArgs : EventArgs
{
    public string MapGuid { get; set; } = null!;
    public string MapName { get; set; } = null!;
    public double Progress { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
}

/// <summary>
/// Event arguments for download completion
/// </summary>
public class DownloadCompletedEventArgs : EventArgs
{
    public string MapGuid { get; set; } = null!;
    public string MapName { get; set; } = null!;
    public string? FilePath { get; set; }
    public bool Success { get; set; }
}

/// <summary>
/// Event arguments for download errors
/// </summary>
public class DownloadErrorEventArgs : EventArgs
{
    public string MapGuid { get; set; } = null!;
    public string MapName { get; set; } = null!;
    public string ErrorMessage { get; set; } = null!;
    public Exception? Exception { get; set; }
}

/// <summary>
/// Manages downloads for illustrated charts and other map content
/// </summary>
public class DownloadManagerService : IDownloadManagerService, IDisposable
{
    private readonly AWSServices.IAWSInterface _awsService;
    private readonly ISQLiteDatastore _datastore;
    /// <summary>
    /// Keyed by map GUID. An entry lives from the TryAdd in StartMapDownload until that call's
    /// finally block, so Pending entries still waiting for a slot are included.
    /// </summary>
    private readonly ConcurrentDictionary<string, DownloadInfo> _activeDownloads = new();
    /// <summary>
    /// Both the initial and the maximum count are three, so a fourth StartMapDownload waits in
    /// WaitAsync until a running download releases its slot.
    /// </summary>
    private readonly SemaphoreSlim _downloadSemaphore = new(3, 3); // Allow up to 3 concurrent downloads
    /// <summary>
    /// Set by Dispose; StartMapDownload checks it before registering and again after the semaphore
    /// wait.
    /// </summary>
    private bool _disposed = false;

    public event EventHandler<DownloadProgressEventArgs>? DownloadProgressChanged;
    public event EventHandler<DownloadCompletedEventArgs>? DownloadCompleted;
    public event EventHandler<DownloadErrorEventArgs>? DownloadError;

    public DownloadManagerService(AWSServices.IAWSInterface awsService, ISQLiteDatastore datastore)
    {
        _awsService = awsService ?? throw new ArgumentNullException(nameof(awsService));
        _datastore = datastore ?? throw new ArgumentNullException(nameof(datastore));
        // Detached again in Dispose; the handler forwards only events whose GUID has an entry in
        // _activeDownloads.
        _awsService.DownloadStatusHandler += OnAwsDownloadStatusChanged;
    }

    /// <summary>
    /// Starts downloading illustrated charts for a recommendation
    /// </summary>
    public async Task StartRecommendationDownload(MapRecommendationLists recommendation)
    {
        // A null recommendation changes no map.
        if (recommendation == null) return;
        
        try
        {
            var localMaps = await _datastore.GetMapsAsync();
            
            // Handle special recommendations
            if (recommendation.Name == "Enable All")
            {
                // "Enable All" and "Disable All" only toggle LoadOnMap and return before any
                // download or base map change.
                await EnableAllDownloadedMaps(localMaps);
                return;
            }
            
            if (recommendation.Name == "Disable All")
            {
                await DisableAllMaps(localMaps);
                return;
            }

            // First disable all maps
            await DisableAllMaps(localMaps);
            
            // All maps have already been disabled at this point, so a recommendation without
            // configurations leaves every map off.
            if (recommendation.MapConfigurations == null || !recommendation.MapConfigurations.Any())
                return;

            // Process each recommended map in parallel for downloads
            var downloadTasks = recommendation.MapConfigurations.Select(async recommendedMap =>
            {
                await ProcessRecommendedMap(recommendedMap, localMaps);
            });

            // ProcessRecommendedMap catches its own exceptions, so one failing map does not fault
            // WhenAll or stop the others.
            await Task.WhenAll(downloadTasks);

            // Update base map style
            try
            {
                // Runs only after every recommended map has finished processing; a failure to save
                // it is swallowed so the map updates stand.
                App.AppSettings.BaseMapStyle = App.ConstantsVar.RecommendedBaseMap;
                await _datastore.UpdateSetting(App.AppSettings);
            }
            catch (Exception)
            {
                // Continue even if base map update fails
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Processes a single recommended map, starting download if needed
    /// </summary>
    private async Task ProcessRecommendedMap(MBTileMaps recommendedMap, IEnumerable<MBTileMaps> localMaps)
    {
        try
        {
            // Get local map info
            var map = await _datastore.GetMapGUID(recommendedMap.GUID);
            // A recommended GUID with no local record is skipped.
            if (map == null) return;

            // Start download if not already downloaded and not currently downloading
            if (!map.Downloaded && !IsDownloading(map.GUID))
            {
                // Awaited, so the recommendation parameters are saved only after this download has
                // completed, failed or been cancelled.
                await StartMapDownload(map);
            }

            // Load recommendation parameters
            MBTileMaps updatedMap = map.LoadRecomendations(recommendedMap);

            // Save to database
            await _datastore.UpdateMap(updatedMap);
        }
        catch (Exception)
        {
            // Continue processing other maps even if one fails
        }
    }

    /// <summary>
    /// Starts downloading a specific map
    /// </summary>
    private async Task StartMapDownload(MBTileMaps map)
    {
        // IsDownloading is true only for Status Downloading; a GUID still Pending passes this
        // check and is rejected by the TryAdd instead.
        if (_disposed || IsDownloading(map.GUID))
            return;

        var downloadInfo = new DownloadInfo
        {
            MapGuid = map.GUID,
            MapName = map.Name,
            Progress = 0,
            Status = DownloadStatus.Pending,
            StartTime = DateTime.Now,
            CancellationTokenSource = new CancellationTokenSource()
        };

        // TryAdd is atomic, so when two calls race for one GUID only one registers; the other
        // disposes its unused token source and returns.
        if (!_activeDownloads.TryAdd(map.GUID, downloadInfo))
        {
            downloadInfo.CancellationTokenSource.Dispose();
            return;
        }
        // Shows whether a Release is owed. A cancelled WaitAsync throws before this is set, so the
        // finally block releases only a slot that was actually taken.
        var semaphoreAcquired = false;

        try
        {
            // Wait for semaphore to limit concurrent downloads
            await _downloadSemaphore.WaitAsync(downloadInfo.CancellationTokenSource.Token);
            semaphoreAcquired = true;
            
            // Checked again because Dispose or CancelDownload may have run while the call was
            // queued; the return still runs the finally block, which frees the slot and removes
            // the entry.
            if (_disposed || downloadInfo.CancellationTokenSource.Token.IsCancellationRequested)
                return;

            // Only from here does IsDownloading report true; a Pending entry still blocks a
            // second StartMapDownload for the same GUID through TryAdd.
            downloadInfo.Status = DownloadStatus.Downloading;
            
            // The shared App list is guarded against a second copy of the same GUID.
            if (!App.DownloadingMapList.Contains(map.GUID))
            {
                App.DownloadingMapList.Add(map.GUID);
            }

            // The toast is shown on the main thread because the download runs off it.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                App.ShowToast($"Downloading {map.Name}...");
            });

            // Prepare download path
            var targetFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 
                "BrideZa");
            
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(targetFolder);
            var pathToNewFile = Path.Combine(targetFolder, map.FileName);

            // Determine S3 bucket and path
            string bucketName;
            string s3Path;

            {
                // Every map comes from the maps bucket, under the available_maps/ prefix plus the
                // map's FileName.
                bucketName = App.ConstantsVar.MapsBucket;
                s3Path = $"available_maps/{map.FileName}";
            }

            // Start the download
            var results = await _awsService.DownloadGenericS3File(
                s3Path, 
                pathToNewFile, 
                bucketName, 
                downloadInfo.CancellationTokenSource, 
                map);

            // The only signal taken from the AWS call is whether its returned token source reports
            // cancellation; the file checks decide the rest.
            var downloadSuccessful = !results.IsCancellationRequested;

            if (downloadSuccessful && File.Exists(pathToNewFile))
            {
                // Verify file size
                var fileInfo = new FileInfo(pathToNewFile);
                // A zero-length file counts as a failure and goes to the general catch as
                // InvalidDataException.
                if (fileInfo.Length > 0)
                {
                    downloadInfo.Status = DownloadStatus.Completed;
                    downloadInfo.Progress = 100;

                    // Update database
                    map.Downloaded = true;
                    // Downloaded is saved before DownloadCompleted is raised, so handlers that
                    // read the datastore see the map as downloaded.
                    await _datastore.UpdateMap(map);

                    // Notify completion
                    try
                    {
                        // Exceptions from subscribers are swallowed so a handler cannot turn a
                        // finished download into a failure.
                        DownloadCompleted?.Invoke(this, new DownloadCompletedEventArgs
                        {
                            MapGuid = map.GUID,
                            MapName = map.Name,
                            FilePath = pathToNewFile,
                            Success = true
                        });
                    }
                    catch (Exception) { }

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        App.ShowToast($"Downloaded {map.Name} successfully!");
                    });
                }
                else
                {
                    throw new InvalidDataException("Downloaded file is empty");
                }
            }
            else if (!downloadSuccessful)
            {
                // A cancellation reported only through the returned token source ends here as
                // Failed, not through the OperationCanceledException catch.
                throw new InvalidOperationException("Download failed - check AWS service logs for details");
            }
            else
            {
                throw new FileNotFoundException("Download file was not created");
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when WaitAsync or the download throws for cancellation; no error event or
            // alert follows.
            downloadInfo.Status = DownloadStatus.Cancelled;
        }
        catch (Exception ex)
        {
            // Status and message stay readable through GetDownloadInfo only until the finally
            // block removes the entry.
            downloadInfo.Status = DownloadStatus.Failed;
            downloadInfo.ErrorMessage = ex.Message;

            try
            {
                DownloadError?.Invoke(this, new DownloadErrorEventArgs
                {
                    MapGuid = map.GUID,
                    MapName = map.Name,
                    ErrorMessage = ex.Message,
                    Exception = ex
                });
            }
            catch (Exception) { }

            // Only show user notification for serious errors, not disposal-related ones
            if (!ex.Message.Contains("disposed") && !ex.Message.Contains("Java.IO.InputStreamInvoker"))
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        // Any exception from showing the alert is swallowed so it cannot escape
                        // the catch block.
                        await Microsoft.Maui.Controls.Application.Current?.MainPage?.DisplayAlert(
                            "Download Error",
                            $"Failed to download {map.Name}: {ex.Message}",
                            "OK")!;
                    }
                    catch (Exception) { }
                });
            }
        }
        finally
        {
            // Release only when WaitAsync succeeded; otherwise the count would rise above the
            // slots actually in use.
            if (semaphoreAcquired)
            {
                _downloadSemaphore.Release();
            }
            // Runs on every exit, including the early return and cancellation. The TryRemove that
            // follows takes a key-value pair, so it deletes the entry only while it still holds
            // this call's DownloadInfo instance.
            App.DownloadingMapList.Remove(map.GUID);
            
            // Clean up download info
            _activeDownloads.TryRemove(new KeyValuePair<string, DownloadInfo>(map.GUID, downloadInfo));
        }
    }

    /// <summary>
    /// Handles AWS download status changes and forwards them as progress events
    /// </summary>
    private void OnAwsDownloadStatusChanged(object? sender, DownloadStatusEvent e)
    {
        // Events without a map GUID are ignored.
        if (e?.MapFile?.GUID == null) return;

        // Events for GUIDs with no entry are dropped, because that download was not started here
        // or has already finished.
        if (_activeDownloads.TryGetValue(e.MapFile.GUID, out var downloadInfo))
        {
            downloadInfo.Progress = e.Percent;
            downloadInfo.BytesDownloaded = e.Bytes;
            downloadInfo.TotalBytes = e.TotalBytes;

            DownloadProgressChanged?.Invoke(this, new DownloadProgressEventArgs
            {
                MapGuid = e.MapFile.GUID,
                MapName = e.MapFile.Name,
                Progress = e.Percent,
                BytesDownloaded = e.Bytes,
                TotalBytes = e.TotalBytes
            });
        }
    }

    /// <summary>
    /// Enables all downloaded maps
    /// </summary>
    private async Task EnableAllDownloadedMaps(IEnumerable<MBTileMaps> localMaps)
    {
        // Only maps that are downloaded and not yet enabled are updated, and their database writes
        // run in parallel.
        var enableTasks = localMaps.Where(m => m.Downloaded && !m.LoadOnMap)
            .Select(async map =>
            {
                map.LoadOnMap = true;
                await _datastore.UpdateMap(map);
            });

        await Task.WhenAll(enableTasks);
    }

    /// <summary>
    /// Disables all maps
    /// </summary>
    private async Task DisableAllMaps(IEnumerable<MBTileMaps> localMaps)
    {
        // Every local map is written, downloaded or not, with all updates running in parallel.
        var disableTasks = localMaps.Select(async map =>
        {
            map.LoadOnMap = false;
            await _datastore.UpdateMap(map);
        });

        await Task.WhenAll(disableTasks);
    }

    /// <summary>
    /// Cancels a specific download
    /// </summary>
    public async Task CancelDownload(string mapGuid)
    {
        // Unknown GUIDs are ignored. The running StartMapDownload sees the cancelled token and
        // removes the entry in its own finally block.
        if (_activeDownloads.TryGetValue(mapGuid, out var downloadInfo))
        {
            downloadInfo.CancellationTokenSource?.Cancel();
            downloadInfo.Status = DownloadStatus.Cancelled;
        }
    }

    /// <summary>
    /// Cancels all active downloads
    /// </summary>
    public async Task CancelAllDownloads()
    {
        // Works on a snapshot of the current entries; downloads registered afterwards are not
        // cancelled.
        var cancelTasks = _activeDownloads.Values.Select(async download =>
        {
            download.CancellationTokenSource?.Cancel();
            download.Status = DownloadStatus.Cancelled;
        });

        await Task.WhenAll(cancelTasks);
    }

    /// <summary>
    /// Checks if a map is currently being downloaded
    /// </summary>
    public bool IsDownloading(string mapGuid)
    {
        // Pending, Completed, Failed and Cancelled entries all give false.
        return _activeDownloads.ContainsKey(mapGuid) && 
               _activeDownloads[mapGuid].Status == DownloadStatus.Downloading;
    }

    /// <summary>
    /// Gets download information for all active downloads
    /// </summary>
    public List<DownloadInfo> GetActiveDownloads()
    {
        // The list is a snapshot, but the DownloadInfo objects in it are shared, so their fields
        // keep changing.
        return _activeDownloads.Values.ToList();
    }

    /// <summary>
    /// Gets download information for a specific map
    /// </summary>
    public DownloadInfo? GetDownloadInfo(string mapGuid)
    {
        // Null when no download for that GUID is registered.
        _activeDownloads.TryGetValue(mapGuid, out var info);
        return info;
    }

    /// <summary>
    /// Disposes the download manager and cleans up resources
    /// </summary>
    public void Dispose()
    {
        // Later calls return at once.
        if (_disposed) return;
        
        _disposed = true;
        
        // Cancel all active downloads
        foreach (var download in _activeDownloads.Values)
        {
            // Each source is cancelled before it is disposed, so token holders are signalled
            // first.
            download.CancellationTokenSource?.Cancel();
            download.CancellationTokenSource?.Dispose();
        }
        
        _activeDownloads.Clear();
        _downloadSemaphore?.Dispose();
        
        if (_awsService != null)
        {
            // Unsubscribing stops progress events from reaching a disposed manager.
            _awsService.DownloadStatusHandler -= OnAwsDownloadStatusChanged;
        }
    }
}
