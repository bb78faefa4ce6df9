/*
 * Declares the Android launcher activity that hosts the MAUI app, shown first with the splash
 * theme.
 */
using Android.App;
using Android.Content.PM;

namespace GeoCampus
{
    /// <summary>
    /// Listing these configuration changes keeps Android from recreating the activity on rotation,
    /// resizing, density or UI-mode changes.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, Exported = true)]
    public class MainActivity : MauiAppCompatActivity { }
}
