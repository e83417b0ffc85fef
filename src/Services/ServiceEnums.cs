namespace BrideZa.Services;

/// <summary>
/// State of a map download in the download manager
/// </summary>
public enum DownloadStatus
{
    Pending,
    Downloading,
    Completed,
    Cancelled,
    Failed
}

/// <summary>
/// How sure a device capability result is
/// </summary>
public enum ConfidenceLevel
{
    Low,
    High
}
