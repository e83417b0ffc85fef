using Android.App;
using Android.Runtime;

namespace DrasaRo;

/// <summary>
/// The Android application: hands the app that MauiProgram builds to the phone.
/// </summary>
[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
