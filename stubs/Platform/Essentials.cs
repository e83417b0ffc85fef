// Stand-in for the device services MAUI Essentials takes from Android: file system, preferences,
// secure storage, connectivity, GPS, compass, share/launcher/browser, pickers, clipboard, device facts.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace DrasaRo.Platform;

/// <summary>As on Android, the app's data folder is also its documents folder (MyDocuments); here both are $HOME.</summary>
public sealed class PhoneFileSystem : IFileSystem
{
    public PhoneFileSystem(string home)
    {
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", home);
        Directory.CreateDirectory(Path.Combine(home, ".local", "share")); // LocalApplicationData
        AppDataDirectory = Directory.CreateDirectory(home).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(home, ".cache")).FullName;
    }

    public string AppDataDirectory { get; }
    public string CacheDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>Name/value pairs kept in one JSON file, as the phone keeps them across starts.</summary>
public class StoreFile(string path)
{
    readonly object gate = new();

    protected Dictionary<string, string> Read() => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new();

    protected void Change(Action<Dictionary<string, string>> change)
    {
        lock (gate)
        {
            var all = Read();
            change(all);
            File.WriteAllText(path, JsonSerializer.Serialize(all));
        }
    }
}

public sealed class PhonePreferences(string path) : StoreFile(path), IPreferences
{
    static string Key(string key, string sharedName) => sharedName == null ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string sharedName = null) => Read().ContainsKey(Key(key, sharedName));
    public void Remove(string key, string sharedName = null) => Change(all => all.Remove(Key(key, sharedName)));
    public void Clear(string sharedName = null)
        => Change(all => { foreach (var k in all.Keys.Where(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList()) all.Remove(k); });

    public void Set<T>(string key, T value, string sharedName = null)
        => Change(all => { if (value == null) all.Remove(Key(key, sharedName)); else all[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture); });

    public T Get<T>(string key, T defaultValue, string sharedName = null)
        => Read().TryGetValue(Key(key, sharedName), out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
}

public sealed class PhoneSecureStorage(string path) : StoreFile(path), ISecureStorage
{
    /// <summary>
    /// Values are stored as plain text in the JSON file, where MAUI's SecureStorage on Android
    /// encrypts them with a key held in the Android keystore.
    /// </summary>
    public Task<string> GetAsync(string key) => Task.FromResult(Read().TryGetValue(key, out var v) ? v : null);
    public Task SetAsync(string key, string value) { Change(all => all[key] = value); return Task.CompletedTask; }

    public bool Remove(string key)
    {
        var removed = false;
        Change(all => removed = all.Remove(key));
        return removed;
    }

    public void RemoveAll() => Change(all => all.Clear());
}

public sealed class PhoneConnectivity : IConnectivity
{
    /// <summary>
    /// Reports internet over WiFi until a caller uses Set, where MAUI reads the device's actual
    /// network state.
    /// </summary>
    public NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;
    public IEnumerable<ConnectionProfile> ConnectionProfiles { get; private set; } = [ConnectionProfile.WiFi];
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

    public void Set(NetworkAccess access, params ConnectionProfile[] profiles)
    {
        NetworkAccess = access;
        ConnectionProfiles = profiles;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(access, profiles));
    }
}

/// <summary>GPS: fixes from the file named by BRIDEZA_GPS (`lat,lng,speed,course` a line, one a second while
/// the app listens), or pushed by a caller.</summary>
public sealed class PhoneGeolocation : IGeolocation
{
    readonly Queue<Location> replay = new();
    Timer timer;

    public PhoneGeolocation(string file)
    {
        if (string.IsNullOrEmpty(file)) return;
        foreach (var line in File.ReadLines(file).Where(l => l.Trim().Length > 0))
        {
            var f = line.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            replay.Enqueue(new Location(f[0], f[1]) { Speed = f[2], Course = f[3], Accuracy = 5 });
        }
        if (replay.Count > 0) Current = Next();
    }

    public Location Current { get; private set; }
    public bool IsListeningForeground { get; private set; }
    public bool IsEnabled => true;
    public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
    public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }

    Location Next()
    {
        var l = replay.Dequeue();
        l.Timestamp = DateTimeOffset.Now;
        return l;
    }

    public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Current);
    public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Current);

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        // The request's interval and accuracy are ignored: queued fixes arrive once a second, and
        // once the file's fixes run out no more come.
        timer ??= new Timer(_ => { lock (replay) if (replay.Count > 0 && IsListeningForeground) Push(Next()); }, null, 1000, 1000);
        return Task.FromResult(true);
    }

    public void StopListeningForeground() => IsListeningForeground = false;

    public void Push(Location fix)
    {
        Current = fix;
        if (IsListeningForeground) LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(fix));
    }
}

public sealed class PhoneCompass : ICompass
{
    public bool IsSupported => true;
    public bool IsMonitoring { get; private set; }
    public event EventHandler<CompassChangedEventArgs> ReadingChanged;

    /// <summary>
    /// Sensor speed and the low-pass flag are ignored, and readings come only from Push; starting
    /// twice keeps monitoring, where MAUI's compass throws.
    /// </summary>
    public void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;
    public void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter) => IsMonitoring = true;
    public void Stop() => IsMonitoring = false;

    public void Push(double heading)
    {
        if (IsMonitoring) ReadingChanged?.Invoke(this, new CompassChangedEventArgs(new CompassData(heading)));
    }
}

/// <summary>Share, launcher and browser: what the app hands to other apps is recorded in Opened.</summary>
public sealed class PhoneOutside(Phone phone) : IShare, ILauncher, IBrowser
{
    Task<bool> Record(string what)
    {
        lock (phone.Opened) phone.Opened.Add(what);
        phone.Log?.Invoke(what);
        return Task.FromResult(true);
    }

    public Task RequestAsync(ShareTextRequest r) => Record($"share text {r.Text ?? r.Uri}");
    public Task RequestAsync(ShareFileRequest r) => Record($"share file {r.File?.FullPath}");
    public Task RequestAsync(ShareMultipleFilesRequest r) => Record($"share files {string.Join(" ", r.Files.Select(f => f.FullPath))}");
    /// <summary>
    /// Every URI counts as openable, and every open reports success without launching anything,
    /// where MAUI asks Android for an app to handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Record($"open {uri}");
    public Task<bool> OpenAsync(OpenFileRequest request) => Record($"open file {request.File?.FullPath}");
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Record($"browse {uri}");
}

/// <summary>File and media pickers: each pick takes the next file a caller queued in Picks; none queued = cancelled.</summary>
public sealed class PhonePickers(ConcurrentQueue<string> picks) : IFilePicker, IMediaPicker
{
    FileResult One() => picks.TryDequeue(out var path) ? new FileResult(path) : null;
    List<FileResult> Some() => One() is { } f ? [f] : [];

    public Task<FileResult> PickAsync(PickOptions options = null) => Task.FromResult(One());
    public Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null) => Task.FromResult<IEnumerable<FileResult>>(Some());
    public bool IsCaptureSupported => true;
    public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Task.FromResult(One());
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => Task.FromResult(Some());
    public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => Task.FromResult(One());
    public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult(One());
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(Some());
    public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult(One());
}

public sealed class PhoneClipboard : IClipboard
{
    string text;

    public bool HasText => !string.IsNullOrEmpty(text);
    public event EventHandler<EventArgs> ClipboardContentChanged;

    public Task SetTextAsync(string value)
    {
        text = value;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string> GetTextAsync() => Task.FromResult(text);
}

/// <summary>An Android phone; the app's name and version are its assembly's.</summary>
public sealed class PhoneInfo : IDeviceInfo, IDeviceDisplay, IAppInfo
{
    public string Model => "Host";
    public string Manufacturer => "DrasaRo";
    public string Name => Environment.MachineName;
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;

    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// The display is fixed and MainDisplayInfoChanged is never raised, so rotation or size changes
    /// never reach the app.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1080, 2400, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }

    static System.Reflection.AssemblyName App => (Application.Current?.GetType().Assembly ?? typeof(PhoneInfo).Assembly).GetName();
    public string PackageName => App.Name;
    string IAppInfo.Name => App.Name;
    string IAppInfo.VersionString => App.Version.ToString(3);
    Version IAppInfo.Version => App.Version;
    /// <summary>
    /// Taken from the assembly's revision number, where MAUI on Android reports the package's
    /// version code.
    /// </summary>
    public string BuildString => App.Version.Revision.ToString();
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Does nothing, where MAUI on Android opens the app's system settings page.
    /// </summary>
    public void ShowSettingsUI() { }
}
