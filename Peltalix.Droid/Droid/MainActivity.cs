/*
 * Launcher activity that hosts the Xamarin.Forms app. It keeps the screen on, initialises Forms
 * with this activity and then loads App; Forms.Init has to come before LoadApplication. Keyboard,
 * orientation and screen-size changes are declared as handled, so rotating the device does not
 * recreate the activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using XLabs.Forms.Controls;


namespace Peltalix.Droid {
    [Activity(Label = "Peltalix", MainLauncher = true, Icon = "@drawable/icon", ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Keyboard | global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class MainActivity : XLabs.Forms.XFormsApplicationDroid {
        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            LoadApplication(new App());
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }

    }
}
