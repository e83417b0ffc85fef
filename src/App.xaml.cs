using BrideZa;
using System.Diagnostics;
using BrideZa.Services;
using BrideZa.Models;
using static Amazon.Internal.RegionEndpointProviderV2;
using Plugin.InAppBilling;
using PermissionStatus = Microsoft.Maui.ApplicationModel.PermissionStatus;
using BrideZa.Services.AWSServices;
using DrasaRo;

namespace BrideZa
{
    public partial class App : Application
    {
        //service injection//
        private readonly ISQLiteDatastore _datastore;
        private readonly IAWSInterface _awsService;
        private readonly WeatherInterface _weatherService;
        private readonly LocationToolsClass _locationTools;


        /// <summary>
        /// Resolved from the DI container on each access. This returns null until the application
        /// handler and its MauiContext exist.
        /// </summary>
        public static IAWSInterface GlobalAWSService =>
    Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services.GetService<IAWSInterface>();


        #region Shared Variables
        public static Constants ConstantsVar { get; } = new Constants();
        public static List<string> DownloadingMapList { get; set; } = new List<string>();
        public static bool AISFilterUpdated = false;
        public static bool RefreshMapOverlays = true;
        public static Location CurrentPosition = new Location(0, 0);

        public static bool RefreshGridLines = false;
        public static bool PushDownloadPage = false;
        public static bool PushedNewItemPage = false;
        public static bool LoadRecomendationsPopUp = false;
        public static string HiddenMessage = "No hidden messages found here.";
        public static string CurrentUsrName => AppSettings?.Username;
        public static WatchAlarmService WatchAlarmTimer = new WatchAlarmService();
        #endregion

        public static BillingCheck billingCheck;
        public static bool PurchaseBypassedBackButton = false;
        public static bool PushLiabilityAlert = false;
        public static ITideServices TideAPI;

        public static IAccountWebServicesInterface AccountWebService;
        public static LocalNetworkServices ILocalNetworkServices;
        public static double Heading = 0; // The heading of the boat in degrees from compass
        public static double CorrectedHeading = 0; // Necessary to account for speed and bearing going backwards, for some reason it does.
        public static string DebuggingLastSentWebsocket = "";

        //Necessary Global Variables
        public static Notification SelectedNotification;
        public static Boundaries BoundaryEdit;

        //Necessary Global Tools
        public static EventHandler<ApplicationLogEntry> ApplicationLogHandler;
        public static EventHandler<Notification> NotificationHandler;
        public static EventHandler<NmeaLocationMsg> NmeaMessageHandler;
        public static EventHandler<DepthBelowSurfaceMsg> NmeaDeptHandler;
        public static EventHandler<LocationMsgReceivedEventHandler> AISLocalMessageHandler;
        public static List<string> NotifiedDownloadList = new();
        public static List<MBTileMaps> NewMapsAdded = new List<MBTileMaps>();

        //Analytical Logging
        public static List<LogEntry> AnalyticLogEntries = new List<LogEntry>();
        public static List<AISTarget> SeenAISTargets = new List<AISTarget>();
        public static string LogAnalyticsData = "";

        

        public static Settings AppSettings { get; set; }
        /// <summary>
        /// Unlike GlobalAWSService, this has no null checks, so reading it before the handler is
        /// attached throws.
        /// </summary>
        public static LocationToolsClass LocationSharing => Current.Handler.MauiContext.Services.GetService<LocationToolsClass>();
        public static WeatherInterface WeatherService => Current.Handler.MauiContext.Services.GetService<WeatherInterface>();

        public App(ISQLiteDatastore datastore, IAWSInterface awsService, WeatherInterface weatherService, LocationToolsClass locationTools, IAccountWebServicesInterface webServicesService, ITideServices tideAPI, LocalNetworkServices localNetworkServices, IDownloadManagerService downloadManager)
        {
            try
            {
                _datastore = datastore;
                _awsService = awsService;
                _weatherService = weatherService;
                _locationTools = locationTools;
                AccountWebService = webServicesService;
                TideAPI = tideAPI;
                billingCheck = new BillingCheck(_datastore);
                ILocalNetworkServices = localNetworkServices;
                
                // Register Syncfusion license at app startup
                Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

                // InitializeSharedVariables runs before InitializeComponent so the static defaults
                // are in place before any page is built.
                InitializeSharedVariables();
                InitializeComponent();
                MainPage = new AppShell();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error initializing app: {ex.Message}");
                // Set a fallback main page if there's a failure
                MainPage = new ContentPage {
                    Content = new Label {
                        Text = "An error occurred during initialization. Please restart the app.",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    }
                };
            }
        }

        private void InitializeSharedVariables()
        {
            RefreshMapOverlays = false; // default this way. We we push info into Active Home Page in case we move from current page to different page. (e.x. NVCAMs)
        }
        /// <summary>
        /// OnStart is async void, so an exception that escapes its try would crash the app.
        /// Everything here is wrapped in the try for that reason.
        /// </summary>
        protected override async void OnStart()
        {
            try {
                base.OnStart();
                
                // Initialize memory monitoring at startup
                MemoryHelper.InitializeMemoryMonitoring();
                
                // Initialize unhandled exception handler for better crash diagnostics
                UnhandledExceptionHandler.Initialize();
                
                // Initialize crash prevention at app start
                CrashPrevention.Initialize();
                
                // Force GC collection to start with a clean slate
                CrashPrevention.CleanupMemory();
                
                // Setup global exception handler
                AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
                    // Handle unhandled exceptions and prevent crashes
                    CrashPrevention.CleanupMemory();
                };
                
                // Monitor navigation events for stability
                if (Microsoft.Maui.Controls.Application.Current != null) {
                    Microsoft.Maui.Controls.Application.Current.PageAppearing += (sender, e) => {
                        CrashPrevention.SafeNavigationTransition();
                    };
                    
                    Microsoft.Maui.Controls.Application.Current.ModalPushing += (sender, e) => {
                        CrashPrevention.SafeNavigationTransition();
                    };
                    
                    Microsoft.Maui.Controls.Application.Current.ModalPopping += (sender, e) => {
                        CrashPrevention.SafeNavigationTransition();
                    };
                }
                
                // Configure task exception handler to catch unobserved exceptions
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, e) => {
                    // Handle and observe the exception to prevent crashes (no CleanupMemory here: this runs on the
                    // finalizer thread, where waiting for pending finalizers deadlocks with the main thread's cleanup)
                    e.SetObserved();
                };
                
                // Load settings with error handling
                await LoadSettingsAsync();
                Console.WriteLine("Settings loaded");

                // Configure AWS for better reliability
                ConfigureAWSServices();
                Console.Error.WriteLine("App started");
                PushLiabilityAlert = true;

                _awsService.RunInternetCheck();
                Console.WriteLine("Internet check fired off");
                _datastore.CheckLocalMaps();
                Console.WriteLine("check local loaded");
                _awsService.LoadInitialBaseInfo();
                Console.WriteLine("load base loaded");
            }
            catch (Exception ex) {
                // Log any errors during startup
                Console.WriteLine($"Error in OnStart: {ex.Message}");
            }
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            _awsService.ContinueInternetCheck = false;
            ILocalNetworkServices.StopNMEAClient();
        }

        protected override async void OnResume()
        {
            try
            {
                // Only OnStart sets this flag to true, so the liability alert is requested on a
                // cold start and not after a resume.
                PushLiabilityAlert = false;

                // Start these critical tasks immediately
                var settingsTask = LoadSettingsAsync();
                
                // Fire off non-critical startup items in background
                var internetCheckTask = Task.Run(() => _awsService.RunInternetCheck());
                // These two calls are started before settings finish loading, so they run against
                // the previous AppSettings.
                var baseInfoTask = Task.Run(() => _awsService.LoadInitialBaseInfo());
                
                // Continue with essential operations
                await settingsTask;
                
                // Check subscription with a timeout - don't block startup for too long
                var subscriptionTask = _awsService.IsSubscriptionValid("On Resume Check");
                // The subscription check gets five seconds. Whichever task finishes first,
                // execution moves on, and a slower subscription check keeps running unobserved.
                var timeoutTask = Task.Delay(5000); // 5 second timeout
                
                // Wait for the check or the timeout, whichever comes first
                var completedTask = await Task.WhenAny(subscriptionTask, timeoutTask);
                
                // Let these initialize in background without blocking
                _ = Task.Run(async () => {
                    try {
                        await Task.WhenAll(internetCheckTask, baseInfoTask);
                    }
                    catch (Exception ex) {
                        Debug.WriteLine($"Background initialization error: {ex.Message}");
                    }
                });
                //if the NMEA port is set then start the NMEA client
                if (!string.IsNullOrEmpty(AppSettings.NMEAServerHost))
                {
                    // LoadSettingsAsync, awaited above, already queues this same NMEA connection,
                    // so a resume can ask for the connection twice.
                    _ = Task.Run(() => {
                        ILocalNetworkServices.ConnectToNMEAServer(AppSettings.NMEAServerHost, AppSettings.NMEAServerPort, false);
                    });
                }
            }
            catch (Exception ex)
            {
                // Log startup errors but don't crash
                Debug.WriteLine($"Error during app resume: {ex.Message}");
            }
        }

        // Configure AWS for better reliability
        private void ConfigureAWSServices()
        {
            try {
                // Set AWS logging level
                Amazon.AWSConfigs.LoggingConfig.LogMetrics = true;
                
                // Set up AWS environment variables to make endpoints more stable
                Environment.SetEnvironmentVariable("AWS_S3_DISABLE_CHECKSUM_VALIDATION", "true");
                // These environment variables only reach AWS SDK clients created after this point.
                // Clients built earlier keep their settings.
                Environment.SetEnvironmentVariable("AWS_S3_FORCE_PATH_STYLE", "true");
                Environment.SetEnvironmentVariable("AWS_COMPUTE_CHECKSUM", "false");
                
                // Configure AWSConfigs S3 settings via reflection
                var s3Config = typeof(Amazon.AWSConfigs).GetProperty("S3")?.GetValue(null);
                var prop = s3Config?.GetType().GetProperty("UseSignatureVersion4");
                prop?.SetValue(null, true); // Use SigV4 for newer regions
            }
            catch (Exception ex) {
                Debug.WriteLine($"Error configuring AWS: {ex.Message}");
            }
        }

        public async Task LoadSettingsAsync()
        {
            try
            {
                // Settings live in a single row with ID 1. Later edits overwrite that row, so no
                // second settings row is ever added.
                AppSettings = await _datastore.GetSetting(1); // one setting - 1. The ID is set to 1 and future edits to this row will be done wit the save setting pull command. to avoid double table creation.
                // ConfigureAwait(false) means code after this await, including the NMEA start and
                // the log handler wiring, may run off the UI thread.
                await StartPeriodicChecksAsync().ConfigureAwait(false); // Note: until the settings are loaded, the awsService couldn't be started so it's being fired within the page that the data loads.
                await StartLocationShareAsync().ConfigureAwait(false);

                //if the NMEA port is set then start the NMEA client
                if (!string.IsNullOrEmpty(AppSettings.NMEAServerHost))
                {
                    _ = Task.Run(() => {
                        ILocalNetworkServices.ConnectToNMEAServer(AppSettings.NMEAServerHost, AppSettings.NMEAServerPort, false);
                    });
                }

                // Removing before adding keeps exactly one SaveErrorMessage subscription, because
                // LoadSettingsAsync runs again on every OnResume and a plain += would log each
                // entry once per resume.
                ApplicationLogHandler -= ConstantsVar.SaveErrorMessage;
                ApplicationLogHandler += ConstantsVar.SaveErrorMessage;
            }
            catch (SQLite.SQLiteException ex) when (ex.Message.Contains("no such table"))
            {
                // Handle missing table by creating it
                try {
                    // The table can only be created when the datastore is a SQLiteMapDatastore.
                    // For any other implementation, connection is null and AppSettings stays as it
                    // was, possibly null.
                    var connection = (_datastore as SQLiteMapDatastore)?.GetConnection();
                    if (connection != null)
                    {
                        await connection.CreateTableAsync<Settings>();
                        AppSettings = await _datastore.AddSetting(); // Now save the settings and return the new id.
                    }
                }
                catch (Exception tableEx)
                {
                    // Create default settings if we can't create the table
                    System.Diagnostics.Debug.WriteLine($"Error creating settings table: {tableEx.Message}");
                    AppSettings = new Settings();
                }
            }
            catch (Exception ex)
            {
                // Handle other errors
                System.Diagnostics.Debug.WriteLine($"Error loading settings: {ex.Message}");
                AppSettings = new Settings(); // Use default settings
            }
        }

        public  async Task StartPeriodicChecksAsync()
        {
            // The one-second delay runs before the first round of checks. The first four calls run
            // one after another, each wrapped so a failure in one does not skip the rest.
            try {
                // Wait to ensure AWS configuration is complete
                await Task.Delay(1000);
                
                // Note: Use defensive handling to ensure none of these calls will crash the app
                await SafeExecuteAsync(() => _awsService.CheckforAnnouncements());
                await SafeExecuteAsync(() => _awsService.DownloadMissingAnnouncements());
                await SafeExecuteAsync(() => _awsService.DownloadMissingFishingDocs());
                await SafeExecuteAsync(() => _awsService.DownloadMapsJson());
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine($"Error in initial startup checks: {ex.Message}");
                // Continue anyway - we don't want to crash the app if these checks fail
            }

            // Each call to StartPeriodicChecksAsync adds another 15-minute timer, and OnResume
            // calls it again through LoadSettingsAsync. After two resumes, three timers fire the
            // same four downloads.
            this.Dispatcher.StartTimer(TimeSpan.FromMinutes(15), () => {
                try {
                    // Execute in a background thread to avoid blocking the UI
                    _ = Task.Run(async () => {
                        await SafeExecuteAsync(() => _awsService.CheckforAnnouncements());

                        await SafeExecuteAsync(() => _awsService.DownloadMissingFishingDocs());

                        await SafeExecuteAsync(() => _awsService.DownloadMissingAnnouncements());
                        await SafeExecuteAsync(() => _awsService.DownloadMapsJson());

                    });
                    // Returning true keeps the dispatcher timer repeating. Returning false would
                    // stop it after this run.
                    return true;
                }
                catch (Exception ex) {
                    System.Diagnostics.Debug.WriteLine($"Error in periodic checks: {ex.Message}");
                    // Return true to keep the timer running
                    return true;
                }
            });
        }
        
        // Helper method to safely execute tasks with exception handling
        private async Task SafeExecuteAsync(Func<Task> action)
        {
            try {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine($"Error in SafeExecuteAsync: {ex.Message}");
                // Continue execution - don't let a failed task crash the app
            }
        }

        public static async Task StartLocationShareAsync() {
            try {
                // Sharing only starts for a signed-in user with a non-blank UserSub. The inner
                // check below repeats this and is always true by then.
                if (AppSettings == null || string.IsNullOrWhiteSpace(AppSettings.UserSub)) {
                    return; // Don't start without valid user information
                }

                if (!string.IsNullOrWhiteSpace(AppSettings.UserSub))
                {
                    // A null client gives a null state, which is not Open, so a connection is
                    // started when no client exists yet.
                    if (LocationSharing.client?.State != System.Net.WebSockets.WebSocketState.Open)
                    {
                        try {
                            ApplicationLogHandler?.Invoke(new object(), new ApplicationLogEntry() {
                                Message = "Starting location sharing service",
                                Name = "Starting location sharing service"
                            });
                        } catch {}

                        _ = Task.Run(async () => {
                            try {
                                LocationSharing.StartWebSocketConnection();
                            } catch (Exception) {
                            }
                        });
                    }
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// This is the synchronous twin of StartLocationShareAsync. It starts the connection on the
        /// calling thread instead of on the thread pool.
        /// </summary>
        public static void StartLocationShare()
        {
            if (AppSettings == null || string.IsNullOrWhiteSpace(AppSettings.UserSub))
            {
                return; // Don't start without valid user information
            }
            if (!string.IsNullOrWhiteSpace(AppSettings.UserSub))
            {
                if (LocationSharing.client?.State != System.Net.WebSockets.WebSocketState.Open)
                {
                    // Log the attempt to start the service
                    try {
                        ApplicationLogHandler?.Invoke(new object(), new ApplicationLogEntry() {
                            Message = "Starting location sharing service",
                            Name = "Starting location sharing service"
                        });
                    } catch {}

                    // Start in the background without awaiting
                    LocationSharing.StartWebSocketConnection();
                }
            }
        }

        /// <summary>
        /// This variant calls the AWS methods without awaiting, so their failures are not caught by
        /// this try. It also adds its own 15-minute timer.
        /// </summary>
        public void StartPeriodicChecks()
        {
            _awsService.CheckforAnnouncements();
            _awsService.DownloadMissingAnnouncements();
            _awsService.DownloadMissingFishingDocs();
            _awsService.DownloadMapsJson();

            this.Dispatcher.StartTimer(TimeSpan.FromMinutes(15), () => {
                try {
                    _awsService.CheckforAnnouncements();

                    _awsService.DownloadMissingFishingDocs();

                    _awsService.DownloadMissingAnnouncements();
                    _awsService.DownloadMapsJson();
                }
                catch (Exception) {
                }
                // Return true to keep the timer running
                return true;
            });
        }

        public static async Task ShowToast(string text)
        {
            try {
                using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var toast = CommunityToolkit.Maui.Alerts.Toast.Make(text, CommunityToolkit.Maui.Core.ToastDuration.Short, fontSize: 14);
                await toast.Show(cancellationTokenSource.Token);
            }
            catch (System.Exception)
            {
            }

        }

        public static class UnhandledExceptionHandler
        {
            public static void Initialize()
            {
                AppDomain.CurrentDomain.UnhandledException += (sender, args) => {
                    var exception = args.ExceptionObject as Exception;
                    LogException("AppDomain.CurrentDomain.UnhandledException", exception);
                };

                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, args) => {
                    LogException("TaskScheduler.UnobservedTaskException", args.Exception);
                    args.SetObserved();
                };
            }

            // Append the exception details to a crash log in the app data folder
            private static void LogException(string source, Exception exception)
            {
                // Write errors are ignored, so a failure while logging a crash cannot throw again
                // from inside the exception handler.
                try {
                    string logPath = Path.Combine(FileSystem.AppDataDirectory, "crash_log.txt");
                    // Each entry is appended with a timestamp and a blank line after it. A null
                    // exception is written as the text "null", and the file grows without limit.
                    File.AppendAllText(logPath, $"[{DateTime.Now}] {source}: {exception?.ToString() ?? "null"}\n\n");
                }
                catch (Exception) {
                }
            }
        }
    }
}
