/*
 * Receives location readings from Shiny's GPS manager and forwards each one that has a position to
 * the app's LocationSharing service. The reading is first copied into BrideZa.App.CurrentPosition,
 * then SendShareLocation is called. StartReading asks for access, starts a high-accuracy listener
 * and sets IsTracking; StopReading stops the listener and clears it. The handlers, StartReading
 * and StopReading log exceptions instead of rethrowing them.
 */
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using Android.Content.PM;
using Microsoft.Extensions.Logging;
using Shiny.Locations;
using Shiny;
using System;
using System.Threading.Tasks;

namespace DrasaRo.Delegates;

public class BackgroundGPSDelegate : Shiny.Locations.GpsDelegate, IAndroidForegroundServiceDelegate
{
    private readonly IGpsManager _gpsManager;
    private readonly ILogger<BackgroundGPSDelegate> _logger;

    /// <summary>
    /// Set true only after StartListener returns. It is false after denied access, a failed start
    /// or a successful stop. A failing stop leaves it unchanged.
    /// </summary>
    public bool IsTracking { get; private set; }
    
    public BackgroundGPSDelegate(IGpsManager gpsManager, ILogger<BackgroundGPSDelegate> logger) : base(logger)
    {
        _gpsManager = gpsManager;
        _logger = logger;
        
        // Configure GPS settings for background tracking
        MinimumDistance = Distance.FromMeters(200);
        // These values go to the base GpsDelegate before any reading can arrive.
        MinimumTime = TimeSpan.FromMinutes(1);
    }

    protected override async Task OnGpsReading(GpsReading reading)
    {
        try
        {
            _logger?.LogInformation($"GPS Reading: Lat={reading.Position?.Latitude}, Lng={reading.Position?.Longitude}, Accuracy={reading.PositionAccuracy}");
            Console.WriteLine($"GPS Reading: Lat={reading.Position?.Latitude}, Lng={reading.Position?.Longitude}, Accuracy={reading.PositionAccuracy}");

            // Readings without a position are logged but not forwarded.
            if (reading.Position != null)
            {
                // Send location update via websocket
                await SendLocationUpdate(reading);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error processing GPS reading");
        }
    }   
    /// <summary>
    /// Has the same body as OnGpsReading: it logs the reading and forwards it only when it has a
    /// position.
    /// </summary>
    public async Task OnReading(GpsReading reading)
    {
        try
        {
            // Send location update via websocket
            _logger?.LogInformation($"GPS Reading: Lat={reading.Position?.Latitude}, Lng={reading.Position?.Longitude}, Accuracy={reading.PositionAccuracy}");
            Console.WriteLine($"GPS Reading: Lat={reading.Position?.Latitude}, Lng={reading.Position?.Longitude}, Accuracy={reading.PositionAccuracy}");
            if (reading.Position != null)
            {

                await SendLocationUpdate(reading);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error processing GPS reading");
        }
    }
    public async Task StartReading()
    {
        try
        {
            _logger?.LogInformation("Starting GPS tracking");

            // Check permissions first
            if (!await CheckPermissions())
            {
                // Returns before any listener is started, so a denied request never leaves a
                // half-started session.
                _logger?.LogWarning("GPS permissions not granted");
                IsTracking = false;
                return;
            }

            // Matches the request in CheckPermissions, so the access that was granted covers the
            // same accuracy and background mode as the listener. Change both together.
            var request = new GpsRequest
            {
                Accuracy = GpsAccuracy.High,
                BackgroundMode = GpsBackgroundMode.Standard
            };

            await _gpsManager.StartListener(request);
            IsTracking = true;
            
            _logger?.LogInformation("GPS tracking started successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error starting GPS tracking");
            IsTracking = false;
        }
    }

    public async Task StopReading()
    {
        try
        {
            _logger?.LogInformation("Stopping GPS tracking");
            
            await _gpsManager.StopListener();
            IsTracking = false;
            
            _logger?.LogInformation("GPS tracking stopped successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error stopping GPS tracking");
        }
    }

    /// <summary>
    /// Contains no await, so it runs synchronously. Any failure while building the location or
    /// sending is logged here and never reaches the reading handlers.
    /// </summary>
    private async Task SendLocationUpdate(GpsReading reading)
    {
        try
        {
            // Send location update via websocket using LocationSharing
            if (BrideZa.App.LocationSharing?.client != null && reading.Position != null)
            {
                // Update App.CurrentPosition for LocationSharing service
                BrideZa.App.CurrentPosition = new Microsoft.Maui.Devices.Sensors.Location
                {
                    Latitude = reading.Position.Latitude,
                    Longitude = reading.Position.Longitude,
                    Accuracy = reading.PositionAccuracy,
                    Timestamp = reading.Timestamp,
                    Speed = reading.Speed,
                    Course = reading.Heading
                };
                
                BrideZa.App.LocationSharing.SendShareLocation();
                _logger?.LogDebug("Location sent via websocket");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error sending location update via websocket");
        }
    }

    public async Task<bool> CheckPermissions()
    {
        // Runs on every StartReading call, not just the first, so access is checked again each
        // time tracking starts.
        var state = await _gpsManager.RequestAccess(new GpsRequest
        {
            Accuracy = GpsAccuracy.High,
            BackgroundMode = GpsBackgroundMode.Standard
        });

        // Any state other than Available, such as denied or restricted, counts as not granted.
        return state == AccessState.Available;
    }

    public void ConfigureNotification(NotificationCompat.Builder builder)
    {
        // Configure the persistent notification that appears while tracking
        builder
            .SetContentTitle("BrideZa")
            .SetContentText("Sharing location with your groups")
            .SetOngoing(true)  // Make notification persistent
            .SetSmallIcon(Resource.Mipmap.icon)
            .SetPriority(NotificationCompat.PriorityHigh);
    }

    /// <summary>
    /// Leaves the builder unchanged. The title, text and icon are set only in
    /// ConfigureNotification, which this method does not call.
    /// </summary>
    public void Configure(NotificationCompat.Builder builder)
    {
    }
}
