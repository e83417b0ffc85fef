namespace BrideZa.Services;

/// <summary>
/// Example code demonstrating how to use the DeviceDetection service
/// </summary>
public static class DeviceCapabilityExample
{
    /// <summary>
    /// Example method showing different approaches to check for Wi-Fi only iPad
    /// </summary>
    public static void CheckDevice()
    {
        // Simple boolean check - for quick UI adaptations
        bool isWifiOnlyIpad = DeviceDetection.IsWifiOnlyIpad();
        
        // More comprehensive check with confidence level
        var capabilityResult = DeviceDetection.DetectIpadCapabilities();
        
        // Alternative simple check using connectivity profiles
        bool isLikelyWifiOnly = DeviceDetection.IsLikelyWifiOnlyDevice();
    }
}
