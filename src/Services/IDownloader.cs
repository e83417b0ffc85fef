namespace BrideZa
{
    /// <summary>
    /// Downloads a file from a URL into a folder of the documents directory (the phone's download
    /// manager); taken from the DependencyService
    /// </summary>
    public interface IDownloader
    {
        /// <summary>
        /// Starts the download; the outcome arrives through OnFileDownloaded carrying the header
        /// </summary>
        void DownloadFile(string url, string folder, string header);

        event EventHandler<DownloadEventArgs> OnFileDownloaded;
    }

    /// <summary>
    /// Outcome of an IDownloader download
    /// </summary>
    public class DownloadEventArgs : EventArgs
    {
        public bool FileSaved { get; set; }
        public string Header { get; set; }
    }
}
