namespace BrideZa.Models
{
    /// <summary>
    /// Progress of one S3 download of a map, raised by the AWS service's DownloadStatusHandler
    /// </summary>
    public class DownloadStatusEvent
    {
        public string Name { get; set; }
        public MBTileMaps MapFile { get; set; }
        /// <summary>
        /// 0 to 100
        /// </summary>
        public float Percent { get; set; }
        public long Bytes { get; set; }
        public long TotalBytes { get; set; }
        public DateTime Time { get; set; } = DateTime.Now;
        /// <summary>
        /// MB per second, filled by the download list
        /// </summary>
        public double TransferSpeed { get; set; }
        public CancellationTokenSource cancellationToken { get; set; }
        public bool DownloadFinished { get; set; }
        public bool Cancelled { get; set; }
    }
}
