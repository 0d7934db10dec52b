// Stand-in for Xamarin.Forms' Android platform (Forms.Init, FormsApplicationActivity) and XLabs'
// XFormsApplicationDroid: the platform services run the app's posted work and awaits on the stand-in
// device's main loop, and LoadApplication puts the app's pages on the console screen (StandIn.Screen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }

        private class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// No system styles here: the dictionary is empty, where the Android platform fills it
            /// with the device's styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() { return new ResourceDictionary(); }
        }

        private class LoopTicker : Ticker
        {
            private Timer mTimer;
            private TaskCompletionSource<bool> mRunning;

            /// <summary>Signals every 16 ms on the main loop; a running animation keeps the loop busy.</summary>
            protected override void EnableTimer()
            {
                mRunning = new TaskCompletionSource<bool>();
                Screen.Current.Loop.Track(mRunning.Task);
                mTimer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals()), null, 0, 16);
            }

            protected override void DisableTimer()
            {
                mTimer?.Dispose();
                mTimer = null;
                mRunning?.TrySetResult(true);
            }
        }

        private class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !Screen.Current.Loop.IsMainThread;

            public string RuntimePlatform => Device.Android;

            public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

            public void BeginInvokeOnMainThread(Action action) { Screen.Current.Loop.Post(action); }

            public Ticker CreateTicker() { return new LoopTicker(); }

            public Assembly[] GetAssemblies() { return AppDomain.CurrentDomain.GetAssemblies(); }

            public string GetHash(string input) { return GetMD5Hash(input); }

            public string GetMD5Hash(string input) { return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant(); }

            /// <summary>
            /// Every named size is 14 here, and below every named colour is Default and every
            /// native size is 0 by 0; Android looks these up and measures them on the device.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) { return 14; }

            public Color GetNamedColor(string name) { return Color.Default; }

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) { return new SizeRequest(new Size(0, 0)); }

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) { return new System.Net.Http.HttpClient().GetStreamAsync(uri, cancellationToken); }

            /// <summary>
            /// Throws where Android gives the app's isolated storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() { throw new NotSupportedException(); }

            /// <summary>
            /// Only prints the address; Android starts an activity to open it.
            /// </summary>
            public void OpenUriAction(Uri uri) { Screen.Print("open: " + uri); }

            public void QuitApplication() { Screen.Current.Close(); }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => { if (!callback()) timer.Dispose(); }), null, interval, interval);
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : global::Android.App.Activity
    {
        /// <summary>Shows the app's pages on the stand-in screen, then starts the app.</summary>
        protected void LoadApplication(Application application)
        {
            Screen.Current.Load(application);
        }
    }
}

namespace XLabs.Forms
{
    public class XFormsApplicationDroid : Xamarin.Forms.Platform.Android.FormsApplicationActivity
    {
    }
}
