/*
 * Declares the Android launcher activity that hosts the MAUI app, adding no members of its own.
 */
using Android.App;
using Android.Content.PM;
using Shiny;

namespace DrasaRo;

/// <summary>
/// The listed configuration changes are handled without recreating the activity, and SingleTop
/// reuses the instance already on top.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, LaunchMode = LaunchMode.SingleTop)]
public class MainActivity : MauiAppCompatActivity
{
}
