namespace BrideZa.Services;

/// <summary>
/// IDownloader over HttpClient: saves the URL's last segment under MyDocuments/folder, where
/// CheckLocalMaps looks for map files
/// </summary>
public class Downloader : IDownloader
{
    public event EventHandler<DownloadEventArgs> OnFileDownloaded;

    public void DownloadFile(string url, string folder, string header)
    {
        _ = Task.Run(async () =>
        {
            bool saved = false;
            string path = null;
            try
            {
                string fileName = url.Split('/').Last();
                string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), folder);
                Directory.CreateDirectory(folderPath);
                path = Path.Combine(folderPath, fileName);

                using var httpClient = new HttpClient();
                // ResponseHeadersRead streams the body into the file instead of buffering it whole
                // first, and EnsureSuccessStatusCode sends an HTTP error down the failure path.
                using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                using (var file = File.Create(path))
                {
                    await response.Content.CopyToAsync(file);
                }
                saved = true;
            }
            catch (Exception ex)
            {
                // A partial file would be taken for a map by CheckLocalMaps
                if (path != null && File.Exists(path))
                    File.Delete(path);
                App.ApplicationLogHandler?.Invoke(this, new Models.ApplicationLogEntry { Name = "File download failed", Message = ex.Message });
            }
            OnFileDownloaded?.Invoke(this, new DownloadEventArgs { FileSaved = saved, Header = header });
        });
    }
}
