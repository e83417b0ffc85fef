namespace BrideZa.Services;

/// <summary>
/// Utility class to detect device capabilities, particularly for Wi-Fi only iPads
/// </summary>
public static class DeviceDetection
{
    /// <summary>
    /// Checks if the current iPad is Wi-Fi only (no cellular capability)
    /// Model based detection is not available, so this currently always reports false
    /// </summary>
    /// <returns>True if the device is a Wi-Fi only iPad, false otherwise</returns>
    public static bool IsWifiOnlyIpad()
    {
        // Only perform this check on iOS devices
        if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.iOS)
            return false;

        // Check if this is an iPad (tablet)
        if (Microsoft.Maui.Devices.DeviceInfo.Idiom != Microsoft.Maui.Devices.DeviceIdiom.Tablet)
            return false;

        // Reached only on an iOS tablet, yet it still returns false, so this method never reports
        // true on any device.
        return false;
    }

    /// <summary>
    /// A more reliable way to detect Wi-Fi only iPads using connectivity information
    /// as a secondary check when other methods fail
    /// </summary>
    /// <returns>True if the device is an iPad with no cellular connectivity options</returns>
    public static bool IsLikelyWifiOnlyDevice()
    {
        // Make sure we're on an iPad
        if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.iOS ||
            Microsoft.Maui.Devices.DeviceInfo.Idiom != Microsoft.Maui.Devices.DeviceIdiom.Tablet)
        {
            // Non-iOS platforms and phones are ruled out first, so the connectivity profiles below
            // are read only on an iOS tablet.
            return false;
        }

        try
        {
            // Get all available connection profiles
            var profiles = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;

            // A Wi-Fi only device will never report Cellular as an available profile
            bool hasWifi = profiles.Contains(Microsoft.Maui.Networking.ConnectionProfile.WiFi);
            // Profiles list the connections active right now, so a cellular iPad with cellular
            // switched off or out of coverage also reads as Wi-Fi only; hence "likely".
            bool hasCellular = profiles.Contains(Microsoft.Maui.Networking.ConnectionProfile.Cellular);

            // If it has Wi-Fi but no cellular capability, it's likely a Wi-Fi only device
            return hasWifi && !hasCellular;
        }
        catch
        {
            // If any error occurs, assume it's not a Wi-Fi only iPad
            return false;
        }
    }

    /// <summary>
    /// Reports whether the device is a Wi-Fi only iPad together with a confidence level
    /// </summary>
    public static DeviceCapabilityResult DetectIpadCapabilities()
    {
        // Starts from the default enum value for Confidence; both branches below overwrite it.
        var result = new DeviceCapabilityResult();

        // Only apply to iPads
        if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.iOS ||
            Microsoft.Maui.Devices.DeviceInfo.Idiom != Microsoft.Maui.Devices.DeviceIdiom.Tablet)
        {
            result.IsWifiOnlyIpad = false;
            // High confidence here because the answer rests only on platform and idiom, which
            // settle that this is not an iPad.
            result.Confidence = ConfidenceLevel.High;
            result.Method = "Platform check - not iOS iPad";
            return result;
        }

        // No iOS platform code available for detection
        result.IsWifiOnlyIpad = false;
        // Low confidence marks the iPad case as unresolved rather than a confirmed "not Wi-Fi
        // only"; DeviceModel stays empty on every path.
        result.Confidence = ConfidenceLevel.Low;
        result.Method = "iOS platform code not available";

        return result;
    }
}

/// <summary>
/// Represents the result of device capability detection with confidence level
/// </summary>
public class DeviceCapabilityResult
{
    /// <summary>
    /// Whether the device is determined to be a Wi-Fi only iPad
    /// </summary>
    public bool IsWifiOnlyIpad { get; set; }

    /// <summary>
    /// The confidence level of the detection result
    /// </summary>
    public ConfidenceLevel Confidence { get; set; }

    /// <summary>
    /// Detection method or reason for the result
    /// </summary>
    public string Method { get; set; } = "";

    /// <summary>
    /// Device model information if available
    /// </summary>
    public string DeviceModel { get; set; } = "";
}
