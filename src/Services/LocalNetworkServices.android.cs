/*
 * Reads NMEA 0183 sentences from a TCP server and turns them into app-wide position, depth and AIS
 * updates. ConnectToNMEAServer starts a five-second watcher timer and opens the socket;
 * ConnectToNMEAServerAsync replaces any old parser and socket with a new NmeaParser whose
 * sentences reach ParserOnNewSequence. The watcher calls AttemptReconnection when no parser exists
 * or no sentence has arrived for over 60 seconds. Heading and speed from track-made-good sentences
 * are held in static fields and attached to the next fast position update, while depth readings go
 * to the sharing service when enough time has passed and the boat has moved. A lock-guarded flag
 * and a 10-second throttle keep timer ticks and parser errors from starting overlapping
 * reconnection attempts.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BrideZa.Models;
using Iot.Device.Nmea0183;
using Iot.Device.Nmea0183.Sentences;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using CoordinateSharp;

namespace BrideZa.Services
{
    public class LocalNetworkServices : IDisposable
    {
        private readonly object _reconnectionLock = new object();
        /// <summary>
        /// These static fields are shared by every instance, so two clients would mix their
        /// heading, speed and depth-sharing state.
        /// </summary>
        private static DateTime _locationLastSent = DateTime.MinValue;
        private static double _lastHeading = 0;
        private static double _speed = 0;
        /// <summary>
        /// Stays null until the first depth reading is shared, which makes that first reading pass
        /// the distance check.
        /// </summary>
        private static Coordinate _lastDepthPositionSent;
        private Timer _connectionTimer;
        /// <summary>
        /// MinValue means no attempt has been made yet, so the first reconnection is never
        /// throttled.
        /// </summary>
        private DateTime _lastReconnectionAttempt = DateTime.MinValue;
        /// <summary>
        /// Read and written only inside _reconnectionLock.
        /// </summary>
        private bool _isReconnecting;
        private TcpClient _tcpClient;
        /// <summary>
        /// Null means there is no live connection; the watcher reconnects whenever it finds it
        /// null.
        /// </summary>
        public NmeaParser nmeaParser;
        public bool IsNmeaConnected { get; set; }

        public void GetLocalIPServices()
        {
            // Only interfaces whose lower-cased name contains "en" are examined, and the addresses
            // are written to the console, not returned.
            foreach (var @interface in NetworkInterface.GetAllNetworkInterfaces())
                if (@interface.Name.ToLower().Contains("en"))
                    foreach (var ip in @interface.GetIPProperties().UnicastAddresses)
                    {
                        var subnetMask = ip.IPv4Mask;
                        var address = ip.Address;
                        Console.WriteLine($"IP: {address}, Subnet: {subnetMask}");
                    }
        }

        public void ConnectionWatcher()
        {
            // Disposing the previous timer first keeps repeated calls from leaving two watchers
            // running.
            _connectionTimer?.Dispose();

            // The first check runs at once (due time zero), then every five seconds.
            _connectionTimer = new Timer(CheckConnectionCallback, null,
                TimeSpan.Zero, TimeSpan.FromSeconds(5));
        }

        private void CheckConnectionCallback(object state)
        {
            try
            {
                // The task is not awaited, so the callback returns at once and checks can overlap;
                // the catch here only covers starting the task, while errors inside are caught by
                // CheckConnectionAsync.
                Task.Run(async () => await CheckConnectionAsync());
            }
            catch (Exception ex)
            {
            }
        }

        private async Task CheckConnectionAsync()
        {
            try
            {
                lock (_reconnectionLock)
                {
                    // A reconnection already in progress makes this tick do nothing.
                    if (_isReconnecting) return;
                }

                if (nmeaParser == null)
                {
                    await AttemptReconnection();
                    return;
                }

                // MinValue means no sentence since the last connect or failure; that case only
                // marks the client disconnected and waits for a later tick. Example: a last
                // sentence 61 seconds ago triggers a reconnect, one 30 seconds ago keeps it
                // connected.
                if (LastNmeaMessageTime != DateTime.MinValue)
                {
                    var timeSinceLastMessage = DateTime.Now - LastNmeaMessageTime;
                    if (timeSinceLastMessage.TotalSeconds > 60)
                    {
                        await AttemptReconnection();
                        return;
                    }

                    IsNmeaConnected = true;
                }
                else
                {
                    IsNmeaConnected = false;
                }
            }
            catch (Exception ex)
            {
            }
        }

        private async Task AttemptReconnection()
        {
            lock (_reconnectionLock)
            {
                if (_isReconnecting)
                    return;

                // Throttle: a call 7 seconds after the previous attempt returns at once, one 11
                // seconds after proceeds.
                if (_lastReconnectionAttempt != DateTime.MinValue &&
                    DateTime.Now - _lastReconnectionAttempt < TimeSpan.FromSeconds(10))
                    return;

                // Both fields are set inside the lock so a concurrent caller sees the flag before
                // this one leaves the critical section.
                _isReconnecting = true;
                _lastReconnectionAttempt = DateTime.Now;
            }

            try
            {
                IsNmeaConnected = false;
                CleanupConnections();
                // Pauses two seconds between closing the old socket and opening a new one.
                await Task.Delay(TimeSpan.FromSeconds(2));
                // The connect runs on its own task without being awaited, so the finally block can
                // clear _isReconnecting before the connect finishes; the 10-second throttle is
                // what spaces further attempts.
                Task.Run(() =>
                {
                    try
                    {
                        // With no host configured nothing is opened, the parser stays null, and
                        // the next tick tries again once the throttle allows.
                        if (!string.IsNullOrEmpty(App.AppSettings.NMEAServerHost))
                            ConnectToNMEAServerAsync(App.AppSettings.NMEAServerHost, App.AppSettings.NMEAServerPort);
                    }
                    catch (Exception ex)
                    {
                        MainThread.InvokeOnMainThreadAsync(() => App.ShowToast("Reconnection failed: " + ex.Message));
                    }
                });
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() => App.ShowToast("Reconnection failed: " + ex.Message));
            }
            finally
            {
                lock (_reconnectionLock)
                {
                    _isReconnecting = false;
                }
            }
        }

        /// <summary>
        /// Each resource is released in its own try so a failure stopping the parser still lets the
        /// socket close; nulling the fields makes a repeat call do nothing.
        /// </summary>
        private void CleanupConnections()
        {
            try
            {
                if (nmeaParser != null)
                {
                    nmeaParser.StopDecode();
                    nmeaParser.Dispose();
                    nmeaParser = null;
                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                    _tcpClient.Dispose();
                    _tcpClient = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void StopNMEAClient()
        {
            try
            {
                // The timer is stopped first so no tick can start a reconnection after the client
                // is stopped.
                _connectionTimer?.Dispose();
                _connectionTimer = null;

                lock (_reconnectionLock)
                {
                    _isReconnecting = false;
                }

                if (nmeaParser != null)
                {
                    nmeaParser.StopDecode();
                    nmeaParser.Dispose();
                    IsNmeaConnected = false;
                    nmeaParser = null;
                    // The toast appears only when a parser was actually running.
                    MainThread.InvokeOnMainThreadAsync(() => App.ShowToast("NMEA Client Stopped"));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// restart set to true skips both the watcher setup and the blocking wait below.
        /// </summary>
        public void ConnectToNMEAServer(string host = "192.168.0.70", int port = 1456, bool restart = false)
        {
            try
            {
                if (!restart)
                    ConnectionWatcher();
                ConnectToNMEAServerAsync(host, port);

                if (!restart)
                {
                    var end = false;
                    // Blocks the calling thread, polling once a second, until a console key is
                    // pressed, the parser is gone or the connection is marked lost; a failed
                    // connect leaves IsNmeaConnected false, so the loop is skipped.
                    while (!Console.KeyAvailable && !end && IsNmeaConnected)
                    {
                        Thread.Sleep(1000);
                        if (nmeaParser == null || !IsNmeaConnected)
                            end = true;
                    }
                }
            }
            catch (Exception ex)
            {
                IsNmeaConnected = false;
                LastNmeaMessageTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Static and shared; MinValue means no sentence has arrived since the last connect or
        /// failure.
        /// </summary>
        public static DateTime LastNmeaMessageTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Runs synchronously: the TcpClient constructor blocks until the socket connects or
        /// throws.
        /// </summary>
        private void ConnectToNMEAServerAsync(string host, int port)
        {
            try
            {
                CleanupConnections();
                _tcpClient = new TcpClient(host, port);

                MainThread.InvokeOnMainThreadAsync(() => App.ShowToast("NMEA Server Connected"));
                // The client is marked connected as soon as the socket opens, before any sentence
                // arrives.
                IsNmeaConnected = true;

                var stream = _tcpClient.GetStream();
                // The same network stream serves as the parser's input and output.
                nmeaParser = new NmeaParser("NmeaParser", stream, stream);

                nmeaParser.OnParserError += (source, msg, error) =>
                {
                    // Only a closed port triggers reconnection; other parser errors are ignored.
                    // Resetting the time to MinValue keeps the watcher from judging the stale
                    // timestamp.
                    if (error == NmeaError.PortClosed)
                    {
                        IsNmeaConnected = false;
                        LastNmeaMessageTime = DateTime.MinValue;
                        Task.Run(async () => await AttemptReconnection());
                    }
                };
                nmeaParser.OnNewSequence += ParserOnNewSequence;
                nmeaParser.StartDecode();
            }
            catch (SocketException ex)
            {
                // Cleanup has already nulled the parser, so the next watcher tick sees no parser
                // and reconnects.
                IsNmeaConnected = false;
                LastNmeaMessageTime = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                IsNmeaConnected = false;
                LastNmeaMessageTime = DateTime.MinValue;
            }
        }

        private void ParserOnNewSequence(NmeaSinkAndSource parser, NmeaSentence sentence)
        {
            try
            {
                // This timestamp feeds the watcher's 60-second silence check.
                LastNmeaMessageTime = DateTime.Now;
                IsNmeaConnected = true;
                var s = sentence.ToReadableContent();

                if (typeof(PositionFastUpdate) == sentence.GetType())
                {
                    var sd = (PositionFastUpdate)sentence;
                    // Course and speed come from the latest TrackMadeGood sentence and stay 0
                    // until one arrives.
                    App.CurrentPosition = new Location(sd.Position.Latitude, sd.Position.Longitude);
                    App.CurrentPosition.Course = _lastHeading;
                    App.CurrentPosition.Speed = _speed;
                    App.NmeaMessageHandler?.Invoke(new object(), new NmeaLocationMsg
                    {
                        Latitude = sd.Position.Latitude, Longitude = sd.Position.Longitude, Timestamp = DateTime.Now,
                        Heading = _lastHeading, Speed = _speed
                    });
                }
                else if (typeof(TrackMadeGood) == sentence.GetType())
                {
                    var sd = (TrackMadeGood)sentence;
                    // When the magnetic course is null the string is null, TryParse fails and the
                    // heading becomes 0; speed is stored in knots.
                    double.TryParse(sd.CourseOverGroundMagnetic?.Degrees.ToString(), out _lastHeading);
                    double.TryParse(sd.Speed.Knots.ToString(), out _speed);
                }
                else if (typeof(DepthBelowSurface) == sentence.GetType())
                {
                    // Depth in feet is rounded to two decimals, e.g. 12.3456 becomes 12.35.
                    var depth = System.Math.Round(((DepthBelowSurface)sentence).Depth.Feet, 2);
                    App.NmeaDeptHandler?.Invoke(new object(), new DepthBelowSurfaceMsg
                    {
                        Depth = depth,
                        Timestamp = DateTime.Now
                    });
                    if (App.AppSettings.EnableDepthSharing)
                    {
                        // Skips sharing when the last share was under five seconds ago.
                        if (_locationLastSent > DateTime.Now.AddSeconds(-5))
                            return;
                        var currentPos = new Coordinate(App.CurrentPosition.Latitude, App.CurrentPosition.Longitude);
                        // Only a move of more than 10 metres since the last shared point sends a
                        // new reading: 8 metres is skipped, 12 metres is sent.
                        if (_lastDepthPositionSent == null ||
                            _lastDepthPositionSent.Get_Distance_From_Coordinate(currentPos).Meters > 10)
                        {
                            _lastDepthPositionSent = currentPos;
                            _locationLastSent = DateTime.Now;
                            App.LocationSharing.SendDepth(new DepthMessage
                            {
                                Depth = depth, 
                                Timestamp = DateTime.UtcNow.Ticks,
                                Lat = App.CurrentPosition.Latitude, 
                                Lng = App.CurrentPosition.Longitude,
                                Speed = App.CurrentPosition.Speed.GetValueOrDefault(),
                                Offset = App.AppSettings.DepthSounderOffset
                            });
                        }
                    }
                }
                else
                {
                    var c = sentence.ToNmeaMessage();
                    // Both the readable and raw forms are checked for the AIVDM marker; the
                    // readable form is what gets sent.
                    if (s.Contains("AIVDM") || c.Contains("AIVDM"))
                    {
                        var nmeaMessage = new NMEAMessage
                        {
                            NMEAString = s
                        };
                        App.LocationSharing.SendAISMessage(nmeaMessage);

                        // The map shows the target at once, as the server's AIS_Update would.
                        var ais = NMEAMessage.ConvertFromAISString(c);
                        // Only position reports with a valid position are raised, and on the main
                        // thread, since handlers may touch the UI.
                        if (ais.IsLocationUpdate() && ais.HasValidPosition)
                            MainThread.BeginInvokeOnMainThread(() => App.AISLocalMessageHandler?.Invoke(this, new LocationMsgReceivedEventHandler(new LocationResponseMessage
                            {
                                LocationType = "AIS_Update", MMSI = ais.MMSI, Vessel = ais.VesselName,
                                LocationMessageInfo = new LocationMessageInfo { Lat = ais.Lat, Lng = ais.Lng, Spd = ais.Speed, Hdg = ais.Heading, UpdatedTime = ais.TimestampUTCTicks.ToString() }
                            })));
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void Dispose()
        {
            // Disposing only stops the client through StopNMEAClient.
            StopNMEAClient();
        }
    }

    /// <summary>
    /// Event data carrying one location response; OldLocationResponse is not set by the constructor
    /// and stays null unless a caller assigns it.
    /// </summary>
    public class LocationMsgReceivedEventHandler : System.EventArgs
    {
        public LocationResponseMessage LocationResponse;
        public LocationResponseMessage OldLocationResponse;

        public LocationMsgReceivedEventHandler(LocationResponseMessage locationResponse)
        {
            LocationResponse = locationResponse;
        }
    }

    /// <summary>
    /// Event data carrying a waypoint transfer.
    /// </summary>
    public class WaypointsMsgReceivedEventHandler : System.EventArgs
    {
        public TransferWayPoint Transfer;

        public WaypointsMsgReceivedEventHandler(TransferWayPoint transfer)
        {
            Transfer = transfer;
        }
    }
}
