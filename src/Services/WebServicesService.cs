using Amazon.CognitoIdentityProvider;
using Amazon.S3;
using BrideZa.Models;
using CoordinateSharp.Formatters;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Plugin.InAppBilling;
using Syncfusion.Maui.Chat;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BrideZa.Services
{
    public class WebServicesService : IWebServicesService
    {
        /// <summary>
        /// Datastore used to persist settings such as LastLocationSent and LastSharedWaypointCheck,
        /// store chat messages and user locations, add missing waypoints and routes, and list
        /// groups.
        /// </summary>
        ISQLiteDatastore SqlDataStore;
        public CancellationTokenSource cts { get; } = new CancellationTokenSource();
        private AWSServices.IAWSInterface _awsServices;
        /// <summary>
        /// Used as a flag rather than passed to any awaited call. Once cancelled, the
        /// StartWebSocketConnection timer stops at its next tick and the heartbeat no longer
        /// reconnects; if the socket is open again, the heartbeat calls App.StartLocationShare.
        /// DisconnectWebSocket cancels it and StartWebSocketConnection swaps in a fresh source.
        /// </summary>
        public CancellationTokenSource LocationSharingCTS { get; set; } = new CancellationTokenSource();
        /// <summary>
        /// Raised on the main thread once per incoming chat message, including each message of a
        /// ChatMessageRequest batch; announcements do not raise it.
        /// </summary>
        public event EventHandler<ChatMessageEvent> ChatMessageEventHandler;
        /// <summary>
        /// Raised on the main thread for every LocationResponseMessage received, whatever its
        /// LocationType.
        /// </summary>
        public event EventHandler<LocationMsgReceivedEventHandler> OnLocationMessageReceived;
        /// <summary>
        /// Raised on the main thread for both waypoint and route transfers, but only when the
        /// datastore reports that the item was newly added.
        /// </summary>
        public event EventHandler<WaypointsMsgReceivedEventHandler> OnWaypointRouteReceived;




        /// <summary>
        /// The current socket. ConnectToWebServices replaces it with a new instance on each new
        /// connection, and CleanupExistingConnection disposes it and sets it to null, so a
        /// reference kept elsewhere can point to a disposed socket.
        /// </summary>
        public ClientWebSocket _websocket;

        /// <summary>
        /// Read-only view of the current socket; it is null before the first connection and after a
        /// completed cleanup.
        /// </summary>
        public ClientWebSocket client
        {
            get
            {
                return _websocket;
            }
        }

        public bool PushedSignIn { get; set; }

        /// <summary>
        /// Only stores the dependencies; no connection is made until ConnectToWebServices,
        /// StartWebSocketConnection or a send is called.
        /// </summary>
        public WebServicesService(ISQLiteDatastore sqlDataStore, AWSServices.IAWSInterface awsServices)
        {
            _awsServices = awsServices;
            SqlDataStore = sqlDataStore;
        }

        /// <summary>
        /// Start time of the 30-minute window for the "Unable to Sign in." toast; MinValue lets the
        /// first toast show at once.
        /// </summary>
        DateTime lastSignInMessage = DateTime.MinValue;
        /// <summary>
        /// Last send time per waypoint version, keyed as GUID_LastUpdatedTicks. An edit changes the
        /// ticks and so the key, which means only resends of the same version are throttled.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastWaypointSent = new();
        /// <summary>
        /// Same scheme as _lastWaypointSent, applied to routes.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastRouteSent = new();
        /// <summary>
        /// Throttle window shared by waypoints and routes: the same version is not resent within 5
        /// minutes.
        /// </summary>
        private readonly TimeSpan _waypointThrottleInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Lets one SendWaypointorRoute run its throttle check and upload at a time; other callers
        /// wait up to 1 second and then drop their upload.
        /// </summary>
        private readonly SemaphoreSlim _waypointSendSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Allows one connection attempt at a time; ConnectToWebServices waits only 100 ms for it.
        /// </summary>
        private readonly SemaphoreSlim _connectionSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Created for each successful connection and read by StartListening on every iteration;
        /// CleanupExistingConnection cancels and disposes it.
        /// </summary>
        private CancellationTokenSource _listeningCancellationTokenSource;
        /// <summary>
        /// Checked before the semaphore so that concurrent callers return at once without waiting;
        /// set inside the lock and cleared in the finally block.
        /// </summary>
        private bool _isConnecting = false;
        /// <summary>
        /// Counts connection attempts that threw. It is reset to 0 when a socket opens and after
        /// the tenth failure in HandleConnectionFailure.
        /// </summary>
        private int _reconnectAttempts = 0;
        /// <summary>
        /// Set at the start of every attempt that gets the lock, including attempts that find the
        /// socket already open or no internet.
        /// </summary>
        private DateTime _lastConnectionAttempt = DateTime.MinValue;
        /// <summary>
        /// Any call to ConnectToWebServices within 5 seconds of the previous attempt returns false,
        /// even if the socket is open.
        /// </summary>
        private readonly TimeSpan _minReconnectInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// True only while DisconnectWebSocket runs; it stops the finally block of StartListening
        /// from scheduling a reconnect during the teardown.
        /// </summary>
        private bool _isClosingIntentionally = false;
        /// <summary>
        /// Set by DisconnectWebSocket so that the heartbeat timer stops at its next tick; cleared
        /// again by the next successful connection.
        /// </summary>
        private bool _disconnectRequested = false;
        /// <summary>
        /// UTC time of the last missed-location request; it limits CheckForMissedLocations to one
        /// request per 5 minutes.
        /// </summary>
        DateTime _lastLocationCheck = DateTime.MinValue;
        /// <summary>
        /// Returns true only when the socket is already open or has just opened. It returns false
        /// when the 5-second gate or the busy flag blocks the call, when the lock is not free
        /// within 100 ms, when there is no internet or no token, or when the socket is not open 500
        /// ms after the handshake. Example: an attempt 3 seconds after the previous one returns
        /// false before any check. Only exceptions reach HandleConnectionFailure and raise its
        /// counter.
        /// </summary>
        public async Task<bool> ConnectToWebServices()
        {
            // Avoid multiple simultaneous connection attempts
            if (_isConnecting || DateTime.Now - _lastConnectionAttempt < _minReconnectInterval)
            {
                return false;
            }

            // Use semaphore to prevent concurrent connection attempts
            if (!await _connectionSemaphore.WaitAsync(100))
            {
                return false; // Failed to acquire lock, another connection is in progress
            }

            try
            {
                _isConnecting = true;
                // Stamped before the checks below, so even a call that finds the socket open
                // starts a new 5-second window.
                _lastConnectionAttempt = DateTime.Now;

                // Already connected
                if (_websocket?.State == WebSocketState.Open)
                {
                    return true;
                }

                // Check internet connection first
                if (!_awsServices.InternetCheck())
                {
                    return false;
                }

                // Clean up existing connection properly
                await CleanupExistingConnection();

                // Get auth token
                var token = await SecureStorage.GetAsync("user_token");
                // The old socket has already been cleaned up at this point, so a missing token
                // leaves no socket at all and raises the sign-in notification.
                if (string.IsNullOrEmpty(token))
                {
                    await RedirectToSignInIfNeeded();
                    return false;
                }

                // Create and configure new websocket
                _websocket = new ClientWebSocket();
                // Headers must be set before ConnectAsync, because ClientWebSocket options cannot
                // be changed once the connection has started.
                ConfigureWebSocket(_websocket, token);

                // Connect with proper timeout
                using var connectionOptions = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                // The 15-second source bounds the handshake. A timeout throws
                // OperationCanceledException, which the catch below counts as a failure.
                await _websocket.ConnectAsync(new Uri(App.ConstantsVar.WebSocketURL), connectionOptions.Token);

                // Small delay to ensure connection is fully established
                await Task.Delay(500);

                // If the state is not Open after the delay, false is returned without calling
                // HandleConnectionFailure, so _reconnectAttempts is not increased.
                if (_websocket.State == WebSocketState.Open)
                {
                    _reconnectAttempts = 0;
                    _disconnectRequested = false;
                    // The token source must exist before StartListening runs, because the loop
                    // reads it. StartListening runs until its first ReceiveAsync before returning,
                    // so a receive is already pending when the initialization message goes out and
                    // its reply can be read.
                    _listeningCancellationTokenSource = new CancellationTokenSource();

                    // Start listening
                    _ = StartListening();

                    // Send initialization message
                    await SendInitializationMessage();

                    // Start heartbeat timer
                    StartHeartbeatTimer();

                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // The exception itself is discarded; only the counter in HandleConnectionFailure
                // records that it happened.
                _ = ex;
                await HandleConnectionFailure();
                return false;
            }
            finally
            {
                // Runs for every return inside the try, including the early "already connected"
                // return, so each successful WaitAsync is released once; the two early returns
                // above the try never took the lock.
                _isConnecting = false;
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends the token in an "Authentication" header together with the API gateway key.
        /// KeepAliveInterval adds protocol-level pings that are separate from the JSON heartbeat.
        /// If setting the options throws, the exception is swallowed and the connection attempt
        /// goes on with whatever was set.
        /// </summary>
        private void ConfigureWebSocket(ClientWebSocket socket, string token)
        {
            try
            {
                socket.Options.SetRequestHeader("Authentication", token);
                socket.Options.SetRequestHeader("x-api-key", App.ConstantsVar.AWS_API_Gateway);
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The listening token is cancelled first so that the pending ReceiveAsync ends before the
        /// socket is closed. The close is bounded to 3 seconds, then the socket is disposed and the
        /// field cleared. If any step throws, the remaining steps are skipped, and
        /// ConnectToWebServices assigns a new socket anyway. When _websocket is already null,
        /// nothing here runs, and that includes disposing the listening token.
        /// </summary>
        private async Task CleanupExistingConnection()
        {
            if (_websocket != null)
            {
                try
                {
                    // Cancel the listening task first
                    if (_listeningCancellationTokenSource != null)
                    {
                        _listeningCancellationTokenSource.Cancel();
                        // Gives the receive loop a moment to see the cancellation and leave before
                        // the close below.
                        await Task.Delay(100); // Give it time to cancel
                    }

                    // Close gracefully if still open
                    if (_websocket.State == WebSocketState.Open)
                    {
                        using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                        await _websocket.CloseAsync(WebSocketCloseStatus.NormalClosure,
                            "Closing for new connection", closeTimeout.Token);
                    }

                    // Disposal happens whether or not the close ran, so an aborted or already
                    // closed socket is released as well.
                    _websocket.Dispose();
                    _websocket = null;

                    if (_listeningCancellationTokenSource != null)
                    {
                        _listeningCancellationTokenSource.Dispose();
                        _listeningCancellationTokenSource = null;
                    }
                }
                catch (Exception ex)
                {
                    // Continue anyway, we'll create a new connection
                }
            }
        }

        /// <summary>
        /// Sends a GetLocations request with the "InitConnection" payload and the token, reading
        /// the token again from SecureStorage. It writes to the socket directly, so it bypasses
        /// SendMessageAsync, its semaphore and its 10-second timeout. Failures are swallowed, and
        /// the connection counts as established either way.
        /// </summary>
        private async Task SendInitializationMessage()
        {
            if (_websocket?.State != WebSocketState.Open)
                return;

            try
            {


                string serializedMessage;
                byte[] bytesArray;
                var token22 = await SecureStorage.GetAsync("user_token");
                var defaultMessage = new
                {
                    MessageType = "GetLocations",
                    MessagePayload = "InitConnection",
                    Token = token22,
                    Msg = "InitConnection" // Base message to instantiate connection
                };
                serializedMessage = JsonSerializer.Serialize(defaultMessage);
                bytesArray = Encoding.UTF8.GetBytes(serializedMessage);

                await _websocket.SendAsync(
                    new ArraySegment<byte>(bytesArray),
                    WebSocketMessageType.Text,
                    true,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Each successful connection creates its own dispatcher timer, which ticks every 30
        /// seconds. A tick stops the timer when a disconnect was requested. With the socket open,
        /// it restarts location sharing if that was cancelled and sends a Ping. With the socket
        /// closed, it may start a reconnect and then stops itself. A timer from an earlier
        /// connection keeps ticking until one of these stop conditions is met.
        /// </summary>
        private void StartHeartbeatTimer()
        {
            var timer = Application.Current.Dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(30); // Thirty second ping

            timer.Tick += (s, e) =>
            {
                if (_disconnectRequested)
                {
                    timer.Stop();
                    return;
                }

                if (_websocket?.State == WebSocketState.Open)
                {

                    try
                    {
                        // Location sharing is restarted here whenever its source is cancelled
                        // while the socket is open, for example after a reconnect that follows a
                        // sign-out.
                        if (LocationSharingCTS.IsCancellationRequested)
                        {
                            App.StartLocationShare();
                        }
                    }
                    catch (Exception ex)
                    {
                        App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry { Name = "Heartbeat start location sharing", Date = DateTime.Now, Message = ex.Message });
                    }

                    try
                    {

                        var heartbeatMsg = new
                        {
                            MessageType = "Heartbeat",
                            Msg = "Ping",
                        };

                        string serializedMessage = JsonSerializer.Serialize(heartbeatMsg);
                        // highPriority skips _sendSemaphore, so a ping is not held up by a queued
                        // normal send. The returned task is not awaited. An async Task method
                        // stores its exceptions in that task, so the catch below covers only
                        // building and serializing the ping.
                        SendMessageAsync(serializedMessage, false, true);
                    }
                    catch (Exception ex)
                    {
                        timer.Stop(); // Stop heartbeat if it fails
                    }
                }

                // ConnectToWebServices is not awaited, so the check below reads the state before
                // that attempt completes. After a log out (sharing cancelled) it is not called: with
                // no token it would ask to sign in again.
                if (_websocket?.State != WebSocketState.Open)
                {
                    if (!LocationSharingCTS.IsCancellationRequested)
                        ConnectToWebServices();
                    if (_websocket?.State != WebSocketState.Open)
                    {
                        timer.Stop(); // Stop heartbeat if it fails
                    }
                }
            };

            timer.Start();
        }


        /// <summary>
        /// Runs only after ConnectToWebServices threw, so the counter grows once per thrown
        /// attempt. From the third failure on, every failure calls RefreshSignIn; from the fifth
        /// on, every failure shows a toast and an orange notification; the tenth also shows the
        /// sign-in prompt and resets the counter. Example: failures 1 and 2 do nothing visible,
        /// failure 7 refreshes and notifies, failure 10 does all three and the next failure counts
        /// as 1 again.
        /// </summary>
        private async Task HandleConnectionFailure()
        {

            _reconnectAttempts++;

            // Calculate exponential backoff with jitter
            double baseDelay = Math.Min(Math.Pow(2, _reconnectAttempts), 60) * 1000; // Cap at 60 seconds
            int totalDelay = new Random().Next(0, 1000);

            // After several failures, try auth refresh
            if (_reconnectAttempts >= 3)
            {
                // The result is ignored; the next connection attempt reads the token from
                // SecureStorage again, so a refreshed token is picked up there.
                var result = await _awsServices.RefreshSignIn("HandleConnectionFailure");
                
            }

            // After more failures, notify user 
            if (_reconnectAttempts >= 5)
            {
                // The toast and notification handler are posted to the main thread because this
                // method can run on a background thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    App.ShowToast("Sharing Connection issues detected. Will retry automatically.");
                    App.NotificationHandler?.Invoke(this, new Notification
                    {
                        Message = "Connection issues detected. Will retry automatically.",
                        Timeout = 5000,
                        NotificationColor = Colors.Orange
                    });
                });
            }

            // Resetting after the prompt restarts the cycle, so the prompt comes back at most once
            // every ten thrown attempts.
            if (_reconnectAttempts >= 10)
            {
                await RedirectToSignInIfNeeded();
                _reconnectAttempts = 0; // Reset counter after showing sign-in page
            }
        }

        /// <summary>
        /// Does not navigate. Unless the current Shell route contains "SignIn", it posts a red
        /// notification with no timeout, saves SignInError and its timestamp in the settings
        /// through the datastore, and shows the "Unable to Sign in." toast at most once per 30
        /// minutes.
        /// </summary>
        private async Task RedirectToSignInIfNeeded()
        {
            // A plain substring test on the route, so any route whose text contains "SignIn"
            // suppresses the whole method.
            if (!Shell.Current.CurrentState.Location.ToString().Contains("SignIn"))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    App.NotificationHandler?.Invoke(this, new Notification
                    {
                        Message = "Please sign in to continue",
                        Timeout = 0,
                        NotificationColor = Colors.Red
                    });
                });
                App.AppSettings.SignInError = true;
                App.AppSettings.SignInErrorNotification = DateTime.Now;
                await SqlDataStore.UpdateSetting(App.AppSettings);

                // Example: toast shown at time T; a call at T+10 minutes skips it, a call at T+31
                // minutes shows it and moves the window.
                if (lastSignInMessage.AddMinutes(30) < DateTime.Now)
                {
                    lastSignInMessage = DateTime.Now;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        App.ShowToast("Unable to Sign in.");
                    });
                }
            }
        }

        /// <summary>
        /// Receive loop for one connection. A single 8 KB buffer is reused; the frames of a message
        /// are appended until EndOfMessage, and only text frames add content. A close frame or
        /// socket error ends the loop, and a cancelled listening token ends it as a shutdown. Each
        /// complete message is processed on this loop before the next receive. Unless the closing
        /// was intentional, the finally block schedules a reconnect after 3 seconds once the socket
        /// is no longer open.
        /// </summary>
        private async Task StartListening()
        {
            if (_websocket == null || _websocket.State != WebSocketState.Open)
            {
                return;
            }

            try
            {
                // Use a good sized buffer to handle most messages
                var buffer = new byte[8192];
                // The segment covers the whole buffer, so each ReceiveAsync can return up to 8192
                // bytes, and longer messages arrive in several chunks.
                var segment = new ArraySegment<byte>(buffer);

                // The socket field is re-read on every pass, so a cleanup that nulls it ends the
                // loop at the next check.
                while (_websocket != null &&
                       _websocket.State == WebSocketState.Open &&
                       !_listeningCancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        // Use a message buffer for assembling multi-part messages
                        var messageBuilder = new StringBuilder();
                        WebSocketReceiveResult result;

                        do
                        {
                            result = await _websocket.ReceiveAsync(segment, _listeningCancellationTokenSource.Token);

                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                // Turning the close frame into an exception routes it to the
                                // WebSocketException catch, which leaves the loop and lets the
                                // finally block decide on a reconnect.
                                throw new WebSocketException("Server initiated close");
                            }

                            if (result.MessageType == WebSocketMessageType.Text)
                            {
                                string chunk = Encoding.UTF8.GetString(buffer, 0, result.Count);
                                messageBuilder.Append(chunk);
                            }
                        } while (!result.EndOfMessage);

                        // Messages made only of binary frames leave the builder empty and are
                        // dropped.
                        if (messageBuilder.Length > 0)
                        {
                            string completeMessage = messageBuilder.ToString();

                            // Process message
                            ProcessReceivedMessage(completeMessage);
                        }

                        // Small delay to prevent CPU overuse
                        await Task.Delay(50, _listeningCancellationTokenSource.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation that did not come from the listening token keeps the loop
                        // running.
                        if (_listeningCancellationTokenSource.Token.IsCancellationRequested)
                        {
                            return; // Clean shutdown
                        }
                    }
                    catch (WebSocketException wsEx)
                    {
                        // Allow the finally block to handle reconnection
                        return;
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-message try, such as reading a disposed token source,
                // also end up in the reconnect check of the finally block.
                return;
            }
            finally
            {
                // Auto-reconnect if needed
                if (!_isClosingIntentionally && _websocket?.State != WebSocketState.Open)
                {
                    // The reconnect runs on the thread pool after 3 seconds. If the 5-second gate
                    // or the lock rejects it, this path does not try again; the heartbeat, the
                    // sharing timer or the next SendMessageAsync can connect later.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        await ConnectToWebServices();

                    });
                }
            }
        }

        /// <summary>
        /// Parses the text only to read MessageType; each handler deserializes the full string
        /// again into its own type. Messages without MessageType, and text that is not valid JSON,
        /// are ignored without any log. Heartbeat replies are dropped, and unknown types are logged
        /// only when DebuggingEnabled is set.
        /// </summary>
        private void ProcessReceivedMessage(string message)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(message);
                if (doc.RootElement.TryGetProperty("MessageType", out JsonElement messageTypeElement))
                {
                    string messageType = messageTypeElement.GetString();

                    switch (messageType)
                    {
                        case "Heartbeat":
                            return;

                        case "LocationResponseMessage":
                            HandleLocationMessage(message);
                            break;

                        case "ChatMessage":
                            HandleChatMessage(message);
                            break;

                        case "ChatMessageRequest":
                            HandleChatMessageRequest(message);
                            break;

                        case "TransferWayPoint":
                            HandleWaypointMessage(message);
                            break;

                        default:
                            if (App.ConstantsVar.DebuggingEnabled)
                            {
                                App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry
                                {
                                    Name = "Unknown message type",
                                    Date = DateTime.Now,
                                    Message = message
                                });
                            }
                            break;
                    }
                }
            }
            catch (JsonException ex)
            {
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Raises OnLocationMessageReceived for every location and stores it through
        /// UpdateUserLocation only when LocationType is "UserLocation". The event is posted to the
        /// main thread rather than run here, so subscribers can run before or after the store
        /// below.
        /// </summary>
        private void HandleLocationMessage(string message)
        {
            try
            {
                var msg = System.Text.Json.JsonSerializer.Deserialize<LocationResponseMessage>(message);
                if (msg != null)
                {
                    // Trigger event on main thread
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnLocationMessageReceived?.Invoke(this, new LocationMsgReceivedEventHandler(msg));
                    });

                    if (msg.LocationType == "UserLocation")
                    {
                        try
                        {
                            SqlDataStore.UpdateUserLocation(msg);
                        }
                        catch (Exception ex)
                        {
                        }
                    }


                    // Log if debugging enabled
                    if (App.ConstantsVar.LocationDebugging)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry
                            {
                                Name = $"Location {msg.User}-{msg.Vessel}",
                                Date = DateTime.Now,
                                Message = message
                            });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Marks incoming chat messages as Sent, because they arrived from the server. An
        /// announcement is stored and its file downloaded into LocalApplicationData, named
        /// "Announcement_" plus the last path segment of S3FileNameKey (key "a/b/notice.pdf" gives
        /// "Announcement_notice.pdf"), and it raises no event. Any other message raises
        /// ChatMessageEventHandler on the main thread and is then stored.
        /// </summary>
        private void HandleChatMessage(string message)
        {
            try
            {
                var msg = System.Text.Json.JsonSerializer.Deserialize<ChatMessage>(message);
                if (msg != null)
                {
                    msg.Sent = true;

                    if (msg.MessageType == "announcement")
                    {
                        // Store the message
                        try
                        {
                            // Stored before the download path is built, so an announcement with a
                            // missing S3FileNameKey is still saved; the exception from Split is
                            // swallowed.
                            SqlDataStore.InsertChatMessage(msg);
                           
                            string localPdfPath = Path.Combine(
                               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "Announcement_" + msg.S3FileNameKey.Split('/').Last());
                            _awsServices.DownloadGenericS3File(msg.S3FileNameKey, localPdfPath, msg.S3Bucket, null, null);
                           
                        }
                        catch (Exception ex)
                        {
                        }
                        // Returning here also skips the ChatDebugging log for announcements.
                        return;
                    }
                    else
                    {
                        try
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                try
                                {
                                    ChatMessageEventHandler?.Invoke(this, new ChatMessageEvent(msg));
                                }
                                catch (Exception ex)
                                {
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                        }
                        // Store the message
                        SqlDataStore.InsertChatMessage(msg);
                    }

                    // Log if debugging enabled
                    if (App.ConstantsVar.ChatDebugging)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry
                            {
                                Name = $"Chat {msg.User}-{msg.Vessel}",
                                Date = DateTime.Now,
                                Message = message
                            });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Handles a batch of chat messages, the same ChatMessageRequest type that
        /// CheckForChatMessages sends with msg "GetLatestChats". Each message raises the event on
        /// the main thread inside its own try, so one failing subscriber does not stop the rest.
        /// Storage runs on this thread and marks each message Sent. A batch with a null
        /// ChatMessages list is ignored.
        /// </summary>
        private void HandleChatMessageRequest(string message)
        {
            try
            {
                var msg = System.Text.Json.JsonSerializer.Deserialize<ChatMessageRequest>(message);
                if (msg != null && msg.ChatMessages != null)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        foreach (var chatMessage in msg.ChatMessages)
                        {
                            try
                            {
                                chatMessage.Sent = true;
                                ChatMessageEventHandler?.Invoke(this, new ChatMessageEvent(chatMessage));
                            }
                            catch { }
                        }

                    });


                    foreach (var chatMessage in msg.ChatMessages)
                    {
                        chatMessage.Sent = true;
                        SqlDataStore.InsertChatMessage(chatMessage);
                    }

                    if (App.ConstantsVar.ChatDebugging)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry
                            {
                                Name = $"Chat {msg.GroupGUID}-{msg.ChatMessages.Count}",
                                Date = DateTime.Now,
                                Message = message
                            });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Waypoint and route are checked independently, so a transfer that carries both can raise
        /// OnWaypointRouteReceived twice. Both checks are async void and are not awaited, so the
        /// debug log below can be written before the datastore calls finish.
        /// </summary>
        private void HandleWaypointMessage(string message)
        {
            try
            {
                var msg = System.Text.Json.JsonSerializer.Deserialize<TransferWayPoint>(message);
                if (msg != null)
                {
                    if (msg.Waypoint != null)
                    {
                        CheckWaypointUpdated(msg);
                    }

                    if (msg.Route != null)
                    {
                        CheckRouteUpdated(msg);
                    }

                    if (App.ConstantsVar.WayPointDebugging)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry
                            {
                                Name = $"Waypoint/route update",
                                Date = DateTime.Now,
                                Message = message
                            });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Raises the event only when AddWayPointIfMissing returns true, so a waypoint that is
        /// already stored does not notify again. Being async void, it must catch its own
        /// exceptions, since a caller cannot observe them.
        /// </summary>
        private async void CheckWaypointUpdated(TransferWayPoint msg)
        {
            try
            {
                if (await SqlDataStore.AddWayPointIfMissing(msg.Waypoint))
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnWaypointRouteReceived?.Invoke(this, new WaypointsMsgReceivedEventHandler(msg));
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Route counterpart of CheckWaypointUpdated; it raises the same event type, passing the
        /// whole transfer.
        /// </summary>
        private async void CheckRouteUpdated(TransferWayPoint msg)
        {
            try
            {
                if (await SqlDataStore.AddRouteifMissing(msg.Route))
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnWaypointRouteReceived?.Invoke(this, new WaypointsMsgReceivedEventHandler(msg));
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns true only after SendAsync completes within 10 seconds. Normal sends wait up to
        /// 500 ms for _sendSemaphore and return false if it stays busy. If the socket is closed, it
        /// connects first. A failed first connect waits 1 second and retries through a recursive
        /// call with highPriority true, because that call would otherwise wait on the semaphore its
        /// own caller holds. Example: last attempt 2 seconds ago, so the connect returns false;
        /// after the 1-second wait only 3 seconds have passed, the gate rejects it again, and false
        /// is returned.
        /// </summary>
        public async Task<bool> SendMessageAsync(string message, bool recursiveCount = false, bool highPriority = false)
        {

            // Acquire lock unless this is a high priority message (like heartbeat)
            if (!highPriority && !await _sendSemaphore.WaitAsync(500))
            {
                // If we couldn't get the lock in a reasonable time, skip it
                // since a newer message will come soon
                return false;
            }

            try
            {
                // Connect if not already connected
                if (_websocket?.State != WebSocketState.Open)
                {
                    // ConnectToWebServices is only reached when the socket is not open, so its
                    // "already connected" path is not used here.
                    bool connected = await ConnectToWebServices();
                    if (!connected && !recursiveCount)
                    {
                        // Try once more after a delay (prevents reconnection storms)
                        await Task.Delay(1000);
                        return await SendMessageAsync(message, true, true);
                    }
                    else if (!connected)
                    {
                        return false;
                    }
                }

                var bytesArray = Encoding.UTF8.GetBytes(message);
                var segment = new ArraySegment<byte>(bytesArray);

                try
                {
                    // Create cancellation token with timeout
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                    // endOfMessage is true, so the whole payload goes out as one text message.
                    await _websocket.SendAsync(
                        segment,
                        WebSocketMessageType.Text,
                        true,
                        cts.Token);
                    // When SentMessagesDebugging is on, the last payload is also kept in
                    // App.DebuggingLastSentWebsocket, and that includes its token.
                    if (App.ConstantsVar.SentMessagesDebugging)
                    {
                        App.DebuggingLastSentWebsocket = message;
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry
                            {
                                Name = "Sent Message",
                                Date = DateTime.Now,
                                Message = message
                            });
                        });
                    }
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Connection might be stale, mark as failed but don't force reconnect
                    // The listening loop will handle reconnection if needed
                    return false;
                }
                catch (Exception ex)
                {
                    // A WebSocketException starts a background reconnect after 1 second; other
                    // exceptions just return false.
                    if (ex is WebSocketException)
                    {
                        // Connection is likely dead - trigger reconnection in background
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(1000); // Short delay to avoid reconnection storms
                            await ConnectToWebServices();
                        });
                    }

                    return false;
                }
            }
            finally
            {
                // High-priority calls never acquired the semaphore, so only normal calls release
                // it.
                if (!highPriority)
                {
                    _sendSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Guard for the async void SendShareLocation: a call made while a send is in progress
        /// returns at once. The finally block clears it on every path.
        /// </summary>
        bool _isSendingLocation = false;


        /// <summary>
        /// Sends the current position unless a gate blocks it. First, SharingFrequency seconds must
        /// have passed since LastLocationSent (UTC). Then, if a position was shared before, a move
        /// below DistanceLevelTwoBeforeTransmitting miles needs 1 minute since the last send, and a
        /// move below DistanceLevelOneBeforeTransmitting needs 30 seconds. Example:
        /// SharingFrequency 10 s, last send 20 s ago: the first gate passes, but a small move under
        /// either threshold blocks the send. Nothing is updated on failure, so the next tick tries
        /// again.
        /// </summary>
        public async void SendShareLocation()
        {

            if (_isSendingLocation)
                return;

            try
            {
                _isSendingLocation = true;
                var lastSent = App.AppSettings.LastLocationSent;
                if (lastSent.AddSeconds(App.AppSettings.SharingFrequency) > DateTime.UtcNow)
                    return;

                if (App.ConstantsVar.LastPositionShared != null)
                {
                    var currentLocation = App.ConstantsVar.LastPositionShared;
                    // Distance in miles from the last shared position to the current one; a large
                    // move passes both distance gates below.
                    var distance = currentLocation?.CalculateDistance(App.CurrentPosition, DistanceUnits.Miles);

                    if (distance < App.ConstantsVar.DistanceLevelTwoBeforeTransmitting)
                    {
                        lastSent = App.AppSettings.LastLocationSent;
                        if (lastSent.AddMinutes(1) > DateTime.UtcNow)
                            return;
                    }
                    if (distance < App.ConstantsVar.DistanceLevelOneBeforeTransmitting)
                    {
                        lastSent = App.AppSettings.LastLocationSent;
                        if (lastSent.AddSeconds(30) > DateTime.UtcNow)
                            return;
                    }


                }

                // Sign-in is refreshed before the token is read, so the message carries the
                // refreshed token if one was issued.
                await _awsServices.RefreshSignIn("SendShareLocation");
                var token = await SecureStorage.GetAsync("user_token");
                if (string.IsNullOrEmpty(token))
                    return;

                // Altitude and speed default to 0 when missing and are rounded to 2 decimals,
                // headings are rounded to whole degrees, and UpdatedTime holds UTC ticks as text.
                var locMsg = new LocationResponseMessage
                {
                    MessageType = "SendLocation",
                    token = token,
                    LocationMessageInfo = new LocationMessageInfo
                    {
                        Alt = Math.Round(App.CurrentPosition.Altitude ?? 0, 2).ToString(),
                        Spd = Math.Round(App.CurrentPosition.Speed ?? 0, 2).ToString(),
                        Lat = App.CurrentPosition.Latitude.ToString(),
                        Lng = App.CurrentPosition.Longitude.ToString(),
                        Compass = Math.Round(App.CorrectedHeading, 0).ToString(),
                        Hdg = Math.Round(App.Heading, 0).ToString(),
                        UpdatedTime = DateTime.UtcNow.Ticks.ToString()
                    }
                };

                // lastDepth is private and only assigned in SendDepth, so the latest reading,
                // offset included, is attached to every later location message.
                if (!string.IsNullOrEmpty(lastDepth))
                {
                    locMsg.Depth = lastDepth;
                }



                var s = JsonSerializer.Serialize(locMsg);

                var success = await SendMessageAsync(s);


                if (success)
                {
                    // The send time, the saved settings and LastPositionShared are updated only
                    // after a successful send, so the time and distance gates measure from the
                    // last position that actually went out.
                    App.AppSettings.LastLocationSent = DateTime.UtcNow;
                    await SqlDataStore.UpdateSetting(App.AppSettings);
                    App.ConstantsVar.LastPositionShared = App.CurrentPosition;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and the finally block still clears the guard so that later
                // calls can send.
                App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry { Date = DateTime.Now, Message = ex.ToString(), Name = "Error while sending location" });
            }
            finally
            {
                _isSendingLocation = false;
            }
        }

        /// <summary>
        /// Sends on the thread pool and returns at once. It changes the caller's object by clearing
        /// LocationInfoBlob and setting the token. Only after a successful send is the token
        /// blanked and the message stored with Sent true, so the stored copy does not keep the
        /// token. A failed send stores nothing here.
        /// </summary>
        public void SendChatMessage(ChatMessage msg)
        {
            Task.Run(async () =>
            {
                try
                {
                    var token = await SecureStorage.GetAsync("user_token");
                    if (string.IsNullOrEmpty(token))
                        return;

                    msg.LocationInfoBlob = "";
                    msg.token = token;

                    // Serialize and send
                    var serializedMessage = JsonSerializer.Serialize(msg);
                    var success = await SendMessageAsync(serializedMessage);

                    if (success)
                    {
                        msg.token = "";
                        msg.Sent = true;
                        SqlDataStore.InsertChatMessage(msg);
                    }

                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Serializes normal calls to SendMessageAsync; it is released in that method's finally
        /// block only by calls that acquired it.
        /// </summary>
        private readonly SemaphoreSlim _sendSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Uploads one waypoint or route on the thread pool. The same version, identified by GUID
        /// and LastUpdatedTicks, is dropped if sent within 5 minutes. Example: version 100 sent at
        /// T is dropped at T+2 minutes, sent again at T+6 minutes, and version 200 goes out at
        /// once. The type is "UploadWayPoint" whenever a waypoint is given, even if a route is also
        /// given. A failed send removes the throttle keys so a retry is not blocked.
        /// </summary>
        public void SendWaypointorRoute(Waypoint waypoint = null, Route route = null, string removeGroup = "")
        {
            Task.Run(async () =>
            {
                // A caller that cannot get the semaphore within 1 second drops its upload without
                // any notice.
                if (!await _waypointSendSemaphore.WaitAsync(1000))
                    return;

                try
                {
                    // Generate keys for throttling
                    if (waypoint != null)
                    {
                        string waypointKey = $"{waypoint.GUID}_{waypoint.LastUpdatedTicks}";
                        if (_lastWaypointSent.ContainsKey(waypointKey) &&
                            (DateTime.UtcNow - _lastWaypointSent[waypointKey]) < _waypointThrottleInterval)
                        {
                            return; // Skip this message - throttled
                        }
                        // The time is recorded before sending, so a second call for the same
                        // version is throttled while this one is still in flight; the failure
                        // branch below removes the key again.
                        _lastWaypointSent[waypointKey] = DateTime.UtcNow;

                        // Cleanup old entries
                        var cutoff = DateTime.UtcNow.AddHours(-1);
                        // Entries older than an hour are pruned; the throttle window is only 5
                        // minutes, so they can no longer block anything.
                        var keysToRemove = _lastWaypointSent.Where(kvp => kvp.Value < cutoff).Select(kvp => kvp.Key).ToList();
                        foreach (var key in keysToRemove)
                        {
                            _lastWaypointSent.Remove(key);
                        }
                    }

                    if (route != null)
                    {
                        string routeKey = $"{route.GUID}_{route.LastUpdatedTicks}";
                        if (_lastRouteSent.ContainsKey(routeKey) &&
                            (DateTime.UtcNow - _lastRouteSent[routeKey]) < _waypointThrottleInterval)
                        {
                            // Returning here also skips a route passed in the same call.
                            return; // Skip this message - throttled
                        }
                        _lastRouteSent[routeKey] = DateTime.UtcNow;

                        // Cleanup old entries
                        var cutoff = DateTime.UtcNow.AddHours(-1);
                        var keysToRemove = _lastRouteSent.Where(kvp => kvp.Value < cutoff).Select(kvp => kvp.Key).ToList();
                        foreach (var key in keysToRemove)
                        {
                            _lastRouteSent.Remove(key);
                        }
                    }

                    // The result is ignored; the token is then read from SecureStorage, and a
                    // missing token ends the upload after its throttle keys were already recorded.
                    await _awsServices.RefreshSignIn("SendWaypointorRoute");
                    var token = await SecureStorage.GetAsync("user_token");
                    if (string.IsNullOrEmpty(token))
                        return;

                    // Generate message type - for now we only allow waypoint or route, not both!!!
                    string msg = waypoint != null ? "UploadWayPoint" : "UploadRoute";

                    // Serialize and send
                    var serializedMessage = JsonSerializer.Serialize(new TransferWayPoint
                    {
                        msg = msg,
                        RemoveGroup = removeGroup,
                        token = token,
                        Waypoint = waypoint,
                        Route = route
                    });

                    var success = await SendMessageAsync(serializedMessage);
                    if (success)
                    {
                        // A successful upload also moves LastSharedWaypointCheck, which delays the
                        // next CheckForWaypointUpdates request.
                        App.AppSettings.LastSharedWaypointCheck = DateTime.UtcNow;
                        await SqlDataStore.UpdateSetting(App.AppSettings);
                    }
                    else
                    {
                        // Remove from throttle cache since sending failed
                        if (waypoint != null)
                        {
                            string waypointKey = $"{waypoint.GUID}_{waypoint.LastUpdatedTicks}";
                            _lastWaypointSent.Remove(waypointKey);
                        }
                        if (route != null)
                        {
                            string routeKey = $"{route.GUID}_{route.LastUpdatedTicks}";
                            _lastRouteSent.Remove(routeKey);
                        }
                    }
                }
                catch (Exception ex) { }
                finally
                {
                    // Every early return above is inside the try, so the semaphore is released on
                    // all paths.
                    _waypointSendSemaphore.Release();
                }

            });

        }

        /// <summary>
        /// Sends an AIS sentence on the thread pool, setting the token and MessageType "AIS" on the
        /// caller's object. The result of the send is ignored, and nothing is retried.
        /// </summary>
        public void SendAISMessage(NMEAMessage msg)
        {
            Task.Run(async () =>
            {
                try
                {
                    await _awsServices.RefreshSignIn("SendAISMessage");
                    var token = await SecureStorage.GetAsync("user_token");
                    if (string.IsNullOrEmpty(token))
                        return;

                    msg.token = token;
                    msg.MessageType = "AIS";

                    var serializedMessage = JsonSerializer.Serialize(msg);
                    await SendMessageAsync(serializedMessage);

                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Last depth reading plus its offset, kept as text for SendShareLocation.
        /// </summary>
        string lastDepth;

        /// <summary>
        /// Records the depth before the sign-in refresh and token check, so the reading reaches
        /// later location messages even when this depth message is not sent. Sets both action and
        /// msg to "DepthMessage", and ignores the send result.
        /// </summary>
        public void SendDepth(DepthMessage msg)
        {
            Task.Run(async () =>
            {
                try
                {
                    lastDepth = (msg.Depth + msg.Offset).Round(2).ToString();
                    await _awsServices.RefreshSignIn("SendDepth");
                    var token = await SecureStorage.GetAsync("user_token");
                    if (string.IsNullOrEmpty(token))
                        return;


                    msg.action = "DepthMessage";
                    msg.msg = "DepthMessage";

                    msg.token = token;



                    var serializedMessage = JsonSerializer.Serialize(msg);
                    await SendMessageAsync(serializedMessage);

                }
                catch (Exception ex)
                {
                }
            });


        }

        /// <summary>
        /// The 5-minute gate is checked and stamped on the caller's thread before the background
        /// work starts, so repeated calls inside the window return at once, even if the earlier
        /// request later fails. After a 2-second delay it sends a LocationRequestMessage that
        /// carries only the token.
        /// </summary>
        public void CheckForMissedLocations()
        {
            if (_lastLocationCheck.AddMinutes(5) > DateTime.UtcNow)
                return;

            _lastLocationCheck = DateTime.UtcNow;

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000);
                    await _awsServices.RefreshSignIn("CheckForMissedLocations");
                    var token = await SecureStorage.GetAsync("user_token");
                    if (string.IsNullOrEmpty(token))
                        return;

                    var message = new LocationRequestMessage
                    {
                        token = token
                    };
                    var serializedMessage = JsonSerializer.Serialize(message);
                    await SendMessageAsync(serializedMessage);
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// After a 5-second delay, it requests shared waypoints if the interval since
        /// LastSharedWaypointCheck has passed. The interval is MinutesBeforeWaypointCheck minutes
        /// with a floor of 5: a setting of 2 gives 5 minutes, 15 gives 15. The gate is read only
        /// after the delay, so several calls made within those 5 seconds can each pass it.
        /// </summary>
        public void CheckForWaypointUpdates()
        {
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(5000);
                    var interval = TimeSpan.FromMinutes(Math.Max(5, App.AppSettings.MinutesBeforeWaypointCheck));

                    if (App.AppSettings.LastSharedWaypointCheck.Add(interval) > DateTime.UtcNow)
                        return;

                    await _awsServices.RefreshSignIn("CheckForWaypointUpdates");
                    var token = await SecureStorage.GetAsync("user_token");
                    if (string.IsNullOrEmpty(token))
                    {
                        // The check time is also stamped when no token exists, so an unsigned user
                        // is not asked again until the interval has passed.
                        App.AppSettings.LastSharedWaypointCheck = DateTime.UtcNow;
                        await SqlDataStore.UpdateSetting(App.AppSettings);
                        return;
                    }

                    var message = new RequestWayPoints
                    {
                        token = token
                    };
                    var serializedMessage = JsonSerializer.Serialize(message);
                    var success = await SendMessageAsync(serializedMessage);

                    if (success)
                    {
                        // A failed send leaves the stamp unchanged, so the next call retries.
                        App.AppSettings.LastSharedWaypointCheck = DateTime.UtcNow;
                        await SqlDataStore.UpdateSetting(App.AppSettings);
                    }
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// After clearing, the next upload of any waypoint or route version goes out whatever was
        /// sent before.
        /// </summary>
        public void ClearWaypointThrottleCache()
        {
            _lastWaypointSent.Clear();
            _lastRouteSent.Clear();
        }

        /// <summary>
        /// Uses the same key and 5-minute window as SendWaypointorRoute, but only reads; nothing is
        /// recorded.
        /// </summary>
        public bool IsWaypointThrottled(Waypoint waypoint)
        {
            string key = $"{waypoint.GUID}_{waypoint.LastUpdatedTicks}";
            return _lastWaypointSent.ContainsKey(key) && (DateTime.UtcNow - _lastWaypointSent[key]) < _waypointThrottleInterval;
        }

        public bool IsRouteThrottled(Route route)
        {
            string key = $"{route.GUID}_{route.LastUpdatedTicks}";
            return _lastRouteSent.ContainsKey(key) && (DateTime.UtcNow - _lastRouteSent[key]) < _waypointThrottleInterval;
        }
        /// <summary>
        /// Resends stored chat messages returned by the datastore query whose User matches the
        /// current UserSub; messages from other users are skipped. Each resend runs on its own task
        /// through SendChatMessage, so the 100 ms pause spaces out the starts, not the completions.
        /// </summary>
        public void CheckForUnsentMessages()
        {
            Task.Run(async () =>
            {
                try
                {
                    var unsent = await SqlDataStore.GetChatMessages("filler guid-not used", "", "", true);

                    foreach (var msg in unsent)
                    {
                        if (msg.User == App.AppSettings.UserSub)
                        {
                            SendChatMessage(msg);
                            await Task.Delay(100); // Small delay between messages to avoid flooding
                        }
                    }
                }
                catch (Exception ex)
                { }
            });
        }

        /// <summary>
        /// Starts the resend of unsent messages and then, on another task, asks for the latest
        /// chats of each stored group, 500 ms apart. Each group has its own try, so one failure
        /// does not stop the others; with no groups or no token, nothing is requested.
        /// </summary>
        public void CheckForChatMessages()
        {


            CheckForUnsentMessages();
            Task.Run(async () =>
            {


                try
                {
                    var groups = await SqlDataStore.GetGroups(null, null);

                    var token = await SecureStorage.GetAsync("user_token");
                    if (string.IsNullOrEmpty(token))
                        return;


                    foreach (var group in groups)
                    {
                        try
                        {
                            var message = new ChatMessageRequest
                            {
                                GroupGUID = group.GUID,
                                token = token,
                                msg = "GetLatestChats"
                            };
                            var serializedMessage = JsonSerializer.Serialize(message);
                            await SendMessageAsync(serializedMessage);


                            await Task.Delay(500);
                        }
                        catch (Exception ex)
                        { }
                    }

                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Starts a connection without awaiting it and starts a dispatcher timer whose interval is
        /// SharingFrequency seconds, read once here. Each tick stops the timer if sharing was
        /// cancelled; otherwise it connects, shares the location once if any group has
        /// SharingLocation set, and requests waypoint updates and missed locations, each under its
        /// own time gate. Each call starts another timer.
        /// </summary>
        public void StartWebSocketConnection()
        {
            ConnectToWebServices();

            // A cancelled source is replaced before the timer starts, because the tick stops the
            // timer as soon as it sees cancellation; this lets sharing resume after
            // DisconnectWebSocket.
            if (LocationSharingCTS.IsCancellationRequested)
            {
                LocationSharingCTS = new CancellationTokenSource();
            }

            // Start periodic confirmation
            var timer = Application.Current.Dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(App.AppSettings.SharingFrequency);

            timer.Tick += async (s, e) =>
            {
                if (LocationSharingCTS.IsCancellationRequested)
                {
                    App.ApplicationLogHandler?.Invoke(this, new ApplicationLogEntry
                        {
                            Date = DateTime.Now,
                            Message = "Cancellation requested for location sharing",
                            Name = "Cancellation"
                        });


                    timer.Stop();
                    return;
                }


                try
                {
                    // Within 5 seconds of another attempt this returns false; the tick carries on,
                    // and the sends below connect on demand.
                    await ConnectToWebServices();
                    var groups = await SqlDataStore.GetGroups();
                    foreach (var group in groups)
                    {
                        if (group.SharingLocation)
                        {
                            // SendShareLocation is async void and applies its own time and
                            // distance gates; the break limits it to one call per tick.
                            SendShareLocation();
                            break;
                        }
                    }
                    CheckForWaypointUpdates();
                    CheckForMissedLocations();
                }
                catch (Exception ex)
                { }
            };
            timer.Start();
        }


        /// <summary>
        /// Sets the flags before cleanup, so the receive loop's finally does not schedule a
        /// reconnect and the heartbeat stops at its next tick. Cancelling sharing stops the
        /// StartWebSocketConnection timer and the heartbeat's reconnects. _isClosingIntentionally
        /// is reset in the finally block so later unexpected drops reconnect again, while
        /// _disconnectRequested stays set until the next successful connection. Sharing resumes
        /// through StartWebSocketConnection.
        /// </summary>
        public async Task DisconnectWebSocket()
        {
            try
            {
                // Set flag to prevent reconnection triggers
                _isClosingIntentionally = true;
                _disconnectRequested = true;

                if (!LocationSharingCTS.IsCancellationRequested)
                {
                    LocationSharingCTS.Cancel();
                }

                // Clean up connection properly
                await CleanupExistingConnection();
            }
            catch (Exception ex)
            {
                
            }
            finally
            {
                _isClosingIntentionally = false;
            }
        }
    }
}
