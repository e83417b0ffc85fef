// Stand-in for the Android host of a MAUI app (MainApplication, MauiAppCompatActivity and the platform
// renderers): sets the device services, starts the app on the main loop, gives the Application and Window
// handlers with a MauiContext, creates the Shell's visible tab page as its renderer would, raises the
// lifecycle and hands alerts, action sheets and prompts to whoever answers them.
using System.Collections.Concurrent;
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace DrasaRo.Platform;

/// <summary>An alert ("alert"), action sheet ("sheet") or prompt ("prompt") the app shows.</summary>
public sealed record Dialog(string Kind, string Page, string Title, string Message, string[] Buttons, string Initial = null)
{
    public override string ToString()
        => $"{Kind} on {Page}: {Title}{(Message == null ? "" : " | " + Message)}{(Initial == null ? "" : $" ({Initial})")} [{string.Join(" / ", Buttons.Where(b => b != null))}]";
}

public sealed class Phone
{
    static Phone current;

    public MainLoop Loop { get; } = new();
    public PhoneFileSystem Files { get; }
    public PhoneConnectivity Network { get; } = new();
    public PhoneGeolocation Gps { get; } = new(Environment.GetEnvironmentVariable("BRIDEZA_GPS"));
    public PhoneCompass Compass { get; } = new();
    /// <summary>What the app shared or opened (share, launcher, browser), in order.</summary>
    public List<string> Opened { get; } = new();
    /// <summary>Files the next file or media picks return.</summary>
    public ConcurrentQueue<string> Picks { get; } = new();
    /// <summary>Answers for Answer's default: a button's text, a prompt's text; none queued = cancel.</summary>
    public ConcurrentQueue<string> Answers { get; } = new();
    /// <summary>Answers a dialog with the text of the button pressed (or a prompt's text); null = cancelled.</summary>
    public Func<Dialog, Task<string>> Answer { get; set; }
    /// <summary>Device-side lines (what is shared or opened).</summary>
    public Action<string> Log { get; set; }

    public MauiApp MauiApp { get; private set; }
    public Application App { get; private set; }
    public Window Window { get; private set; }
    public IMauiContext WindowContext { get; private set; }

    /// <summary>Sets the device services; the app's data folder is $HOME.</summary>
    public Phone()
    {
        if (current != null) throw new InvalidOperationException("one phone a process: the device services are static");
        current = this;
        Answer = d => Task.FromResult(Answers.TryDequeue(out var a) ? a : null);
        Files = new PhoneFileSystem(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        DispatcherProvider.SetCurrent(new LoopDispatcher(Loop));
        var outside = new PhoneOutside(this);
        var pickers = new PhonePickers(Picks);
        var info = new PhoneInfo();
        Set(typeof(FileSystem), Files);
        Set(typeof(Preferences), new PhonePreferences(Path.Combine(Files.AppDataDirectory, "preferences.json")));
        Set(typeof(SecureStorage), new PhoneSecureStorage(Path.Combine(Files.AppDataDirectory, "securestorage.json")));
        Set(typeof(Connectivity), Network);
        Set(typeof(Geolocation), Gps);
        Set(typeof(Microsoft.Maui.Devices.Sensors.Compass), Compass);
        Set(typeof(Share), outside);
        Set(typeof(Launcher), outside);
        Set(typeof(Browser), outside);
        Set(typeof(FilePicker), pickers);
        Set(typeof(MediaPicker), pickers);
        Set(typeof(Clipboard), new PhoneClipboard());
        Set(typeof(DeviceInfo), info);
        Set(typeof(DeviceDisplay), info);
        Set(typeof(AppInfo), info);
        DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new PhoneFontSizes());
        Patches.Apply();
    }

    static void Set(Type essential, object service)
        => (essential.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)
            ?? essential.GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)).Invoke(null, [service]);

    /// <summary>What the phone does from the app's launch to its first screen: builds the app, creates its window
    /// with handlers, creates the visible tab page, then raises Created (OnStart) and Activated.</summary>
    public void Start(Func<MauiApp> createMauiApp) => Loop.Run(() =>
    {
        MauiApp = createMauiApp();
        var platform = new PhoneApplication(MauiApp.Services);
        IPlatformApplication.Current = platform;
        App = (Application)MauiApp.Services.GetRequiredService<IApplication>();
        platform.Application = App;
        Attach(App, new PhoneApplicationHandler(), new MauiContext(MauiApp.Services));
        // every page in the tree counts as shown, so its alerts reach the window
        App.DescendantAdded += (s, e) => { if (e.Element is Page p) p.IsPlatformEnabled = true; };

        var scope = new DialogServices(this, MauiApp.Services.CreateScope().ServiceProvider);
        WindowContext = new MauiContext(scope);
        foreach (var service in scope.GetServices<IMauiInitializeScopedService>()) service.Initialize(scope);
        Window = (Window)((IApplication)App).CreateWindow(new ActivationState(WindowContext));
        Attach(Window, new PhoneWindowHandler(), WindowContext);
        if (Window.Page is Page page)
        {
            page.IsPlatformEnabled = true;
            Attach(page, new PhonePageHandler(), WindowContext); // the window subscribes its alerts now
        }
        if (Window.Page is Shell shell)
        {
            shell.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Shell.CurrentState)) ShowTab(shell); };
            ShowTab(shell);
        }
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    });

    /// <summary>The app goes to the background: Deactivated, Stopped (OnSleep).</summary>
    public void Stop() => Loop.Run(() => { ((IWindow)Window).Deactivated(); ((IWindow)Window).Stopped(); });

    /// <summary>The app comes back: Resumed (OnResume), Activated.</summary>
    public void Resume() => Loop.Run(() => { ((IWindow)Window).Resumed(); ((IWindow)Window).Activated(); });

    // the Shell renderer creates the page of the visible ShellContent
    static void ShowTab(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content && content.Page == null)
            content.GetOrCreateContent();
    }

    static void Attach(IElement element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    // a one-button alert (a notice) has nothing to choose: it is shown through Log and dismissed
    async Task<bool> Alert(Page page, AlertArguments a)
        => a.Accept == null ? Notice($"alert on {page.GetType().Name}: {a.Title} | {a.Message} [{a.Cancel}]")
            : Same(await Answer(new Dialog("alert", page.GetType().Name, a.Title, a.Message, [a.Accept, a.Cancel])), a.Accept);

    async Task<string> Sheet(Page page, ActionSheetArguments a)
    {
        string[] buttons = [a.Destruction, .. a.Buttons, a.Cancel];
        var answer = await Answer(new Dialog("sheet", page.GetType().Name, a.Title, null, buttons));
        return buttons.FirstOrDefault(b => b != null && Same(answer, b)) ?? a.Cancel;
    }

    Task<string> Prompt(Page page, PromptArguments a)
        => Answer(new Dialog("prompt", page.GetType().Name, a.Title, a.Message, [a.Accept, a.Cancel], a.InitialValue));

    bool Notice(string text) { Log?.Invoke(text); return false; }

    static bool Same(string answer, string button) => string.Equals(answer?.Trim(), button, StringComparison.OrdinalIgnoreCase);

    /// <summary>The window's services: the app's, plus the three dialog delegates MAUI looks up by key.</summary>
    sealed class DialogServices(Phone phone, IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
    {
        public object GetService(Type type) => inner.GetService(type);

        public object GetKeyedService(Type type, object key) => key switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)phone.Alert,
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)phone.Sheet,
            "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)phone.Prompt,
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(type, key),
        };

        public object GetRequiredKeyedService(Type type, object key)
            => GetKeyedService(type, key) ?? throw new InvalidOperationException($"no service {type} '{key}'");
    }
}

sealed class PhoneApplication(IServiceProvider services) : IPlatformApplication
{
    public IServiceProvider Services { get; } = services;
    public IApplication Application { get; set; }
}

// the net10.0 handlers have no platform view: each stands for one that is there
sealed class PhoneApplicationHandler : ApplicationHandler { protected override object CreatePlatformElement() => new object(); }
sealed class PhoneWindowHandler : WindowHandler { protected override object CreatePlatformElement() => new object(); }
sealed class PhonePageHandler : PageHandler { protected override object CreatePlatformView() => new object(); }

/// <summary>What net10.0 Essentials leaves unimplemented and gives no setter for: every permission is granted,
/// a picked file is read from its path.</summary>
static class Patches
{
    static bool applied;

    public static void Apply()
    {
        if (applied) return;
        applied = true;
        var harmony = new Harmony("DrasaRo.Platform");
        var permission = typeof(Permissions.BasePlatformPermission);
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePermission.CheckStatusAsync)), prefix: Prefix(nameof(Granted)));
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePermission.RequestAsync)), prefix: Prefix(nameof(Granted)));
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePermission.ShouldShowRationale)), prefix: Prefix(nameof(No)));
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePermission.EnsureDeclared)), prefix: Prefix(nameof(Skip)));
        harmony.Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.NonPublic | BindingFlags.Instance), prefix: Prefix(nameof(OpenRead)));
    }

    static HarmonyMethod Prefix(string name) => new(typeof(Patches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));

    static bool Granted(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    static bool No(ref bool __result)
    {
        __result = false;
        return false;
    }

    static bool Skip() => false;

    static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}

/// <summary>Android's named font sizes (sp), which Device.GetNamedSize and XAML's FontSize="Large" ask for.</summary>
sealed class PhoneFontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
        NamedSize.Caption => 12, NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Header => 14,
        _ => 14,
    };
}
