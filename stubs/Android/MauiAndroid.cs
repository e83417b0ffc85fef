// Stand-in for MAUI's Android-only Microsoft.Maui.MauiAppCompatActivity and MauiApplication.
using Android.Runtime;

namespace Microsoft.Maui;

public class MauiAppCompatActivity
{
}

public abstract class MauiApplication
{
    protected MauiApplication(IntPtr handle, JniHandleOwnership ownership)
    {
    }

    public static MauiApplication Current { get; private set; }

    public IServiceProvider Services { get; private set; }

    protected abstract MauiApp CreateMauiApp();

    /// <summary>
    /// Android calls this when the application starts: it builds the app once.
    /// </summary>
    public virtual void OnCreate()
    {
        Current = this;
        Services = CreateMauiApp().Services;
    }
}
