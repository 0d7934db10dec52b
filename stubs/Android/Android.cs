// Stand-in for Mono.Android (no Android SDK or workload here): the types and members the app calls.
// Device facts come from environment variables: EXTERNAL_STORAGE (storage root), ANDROID_SERIAL,
// ANDROID_MODEL, and ANDROID_APP_CERT (the certificate file the installed app is signed with).
// The app's manifest and assets are read from the folder the app runs from.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using StandIn;

namespace Java.IO
{
    public class File
    {
        public File(string path) { AbsolutePath = Path.GetFullPath(path); }

        public string AbsolutePath { get; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Build
    {
        public static string Serial => System.Environment.GetEnvironmentVariable("ANDROID_SERIAL") ?? "unknown";
        public static string Model => System.Environment.GetEnvironmentVariable("ANDROID_MODEL") ?? "Stand-in device";
    }

    public static class Environment
    {
        /// <summary>
        /// Unset, this is sdcard under the current directory; Android gives the device's shared
        /// storage.
        /// </summary>
        public static Java.IO.File ExternalStorageDirectory =>
            new Java.IO.File(System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? "sdcard");
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string mText;

        private Uri(string text) { mText = text; }

        public static Uri FromFile(Java.IO.File file) { return new Uri("file://" + file.AbsolutePath); }

        public override string ToString() { return mText; }
    }
}

namespace Android.Views
{
    [Flags]
    public enum SoftInput { AdjustResize = 16 }

    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 128 }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
            Flags = (Flags & ~mask) | (flags & mask);
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        /// <summary>The app's assets are copied into "Assets" beside it.</summary>
        public Stream Open(string fileName)
        {
            return System.IO.File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Keyboard = 16, Orientation = 128, ScreenSize = 1024 }

    [Flags]
    public enum PackageInfoFlags { Signatures = 64 }

    public class Signature
    {
        private readonly byte[] mBytes;

        public Signature(byte[] bytes) { mBytes = bytes; }

        public override bool Equals(object obj) { return obj is Signature s && s.mBytes.SequenceEqual(mBytes); }

        public override int GetHashCode() { return mBytes.Length; }
    }

    public class PackageInfo
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public IList<Signature> Signatures { get; set; }
    }

    public class PackageManager
    {
        /// <summary>The installed app: its manifest, signed with the ANDROID_APP_CERT file (none when unset).</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            XElement manifest = Manifest.Installed();
            // An unknown package throws ArgumentException here; Android throws
            // PackageManager.NameNotFoundException.
            if (packageName != (string)manifest.Attribute("package"))
            {
                throw new ArgumentException("package not installed: " + packageName);
            }
            PackageInfo info = new PackageInfo { PackageName = packageName, VersionName = (string)manifest.Attribute(Manifest.Ns + "versionName") };
            if ((flags & PackageInfoFlags.Signatures) != 0)
            {
                string cert = System.Environment.GetEnvironmentVariable("ANDROID_APP_CERT");
                info.Signatures = new List<Signature>();
                // With ANDROID_APP_CERT unset the list stays empty, where an app installed on
                // Android always carries at least one signature.
                if (!string.IsNullOrEmpty(cert))
                {
                    info.Signatures.Add(new Signature(System.IO.File.ReadAllBytes(cert)));
                }
            }
            return info;
        }

        /// <summary>Reads an archive as a zip: its AndroidManifest.xml and the META-INF/*.RSA certificates; null when it is none.</summary>
        public PackageInfo GetPackageArchiveInfo(string archiveFilePath, PackageInfoFlags flags)
        {
            try
            {
                // A file that does not exist throws from here, while Android's
                // GetPackageArchiveInfo gives null.
                using (ZipArchive zip = ZipFile.OpenRead(archiveFilePath))
                {
                    ZipArchiveEntry manifestEntry = zip.GetEntry("AndroidManifest.xml");
                    if (manifestEntry == null)
                    {
                        return null;
                    }
                    XElement manifest;
                    using (Stream stream = manifestEntry.Open())
                    {
                        // The manifest is read as text XML; in a built APK Android decodes it from
                        // its compiled binary form.
                        manifest = XElement.Load(stream);
                    }
                    PackageInfo info = new PackageInfo { PackageName = (string)manifest.Attribute("package") };
                    if ((flags & PackageInfoFlags.Signatures) != 0)
                    {
                        // Signatures here are the raw bytes of META-INF .RSA entries only;
                        // Android's are the signers' encoded certificates.
                        info.Signatures = zip.Entries
                            .Where(e => e.FullName.StartsWith("META-INF/") && e.FullName.EndsWith(".RSA", StringComparison.OrdinalIgnoreCase))
                            .Select(e => { using (MemoryStream ms = new MemoryStream()) { e.Open().CopyTo(ms); return new Signature(ms.ToArray()); } })
                            .ToList();
                    }
                    return info;
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }
    }

    internal static class Manifest
    {
        public static readonly XNamespace Ns = "http://schemas.android.com/apk/res/android";

        /// <summary>The installed app's manifest, copied beside it.</summary>
        public static XElement Installed() { return XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")); }
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 268435456 }

    public class Context : IDisposable
    {
        public const string NotificationService = "notification";

        private static readonly NotificationManager sNotificationManager = new NotificationManager();

        public string PackageName => (string)Manifest.Installed().Attribute("package");

        public Context ApplicationContext => Android.App.Application.Context;

        public PackageManager PackageManager { get; } = new PackageManager();

        public AssetManager Assets { get; } = new AssetManager();

        public object GetSystemService(string name)
        {
            // Only the notification service exists; any other name gives null, where Android
            // returns that service's manager.
            return name == NotificationService ? sNotificationManager : null;
        }

        /// <summary>Creates the service named by the intent and runs it off the main thread, as an IntentService does.</summary>
        public void StartService(Intent service)
        {
            // Each start makes a new instance that runs on the thread pool, so starts can overlap;
            // Android reuses one IntentService and handles its intents one at a time on its worker
            // thread.
            Android.App.IntentService instance = (Android.App.IntentService)Activator.CreateInstance(service.Component);
            Screen.Print("service started: " + service.Component.FullName);
            Screen.Current?.Loop.Track(Task.Run(() => instance.HandleIntent(service)));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(Context context, Type type) { Component = type; }

        public Intent(string action) { Action = action; }

        public Type Component { get; }
        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public Android.Views.SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public class Application : Context
    {
        /// <summary>The app's context, made when the process starts.</summary>
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();

        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        internal void Create(Android.OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        /// <summary>Closes the activity; on the stand-in device this ends the run.</summary>
        public void Finish()
        {
            IsFinishing = true;
            Screen.Current?.Close();
        }
    }

    public abstract class IntentService : Context
    {
        protected IntentService(string name)
        {
        }

        protected abstract void OnHandleIntent(Intent intent);

        internal void HandleIntent(Intent intent)
        {
            OnHandleIntent(intent);
        }
    }

    [Flags]
    public enum NotificationDefaults { Sound = 1, Lights = 4 }

    public class PendingIntent
    {
        private PendingIntent(Intent intent) { Intent = intent; }

        public Intent Intent { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, int flags)
        {
            // Request code and flags are ignored and each call makes a new object; Android can
            // return an existing PendingIntent for an equal intent, as the flags direct.
            return new PendingIntent(intent);
        }
    }

    public class Notification
    {
        public string Ticker { get; internal set; }
        public int SmallIcon { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public NotificationDefaults Defaults { get; internal set; }
        public bool AutoCancel { get; internal set; }

        public class Builder
        {
            private readonly Notification mNotification = new Notification();

            public Builder(Context context)
            {
            }

            public Builder SetTicker(string ticker) { mNotification.Ticker = ticker; return this; }
            public Builder SetSmallIcon(int icon) { mNotification.SmallIcon = icon; return this; }
            public Builder SetContentTitle(string title) { mNotification.Title = title; return this; }
            public Builder SetContentText(string text) { mNotification.Text = text; return this; }
            public Builder SetContentIntent(PendingIntent intent) { mNotification.ContentIntent = intent; return this; }
            public Builder SetDefaults(NotificationDefaults defaults) { mNotification.Defaults = defaults; return this; }
            public Builder SetAutoCancel(bool autoCancel) { mNotification.AutoCancel = autoCancel; return this; }
            /// <summary>
            /// Gives out the builder's single Notification, so setters called after Build still
            /// change it; Android's Build makes a new Notification on each call.
            /// </summary>
            public Notification Build() { return mNotification; }
        }
    }

    /// <summary>Prints each notification and keeps it, by id, where a test can read it.</summary>
    public class NotificationManager
    {
        public Dictionary<int, Notification> Posted { get; } = new Dictionary<int, Notification>();

        public void Notify(int id, Notification notification)
        {
            lock (Posted)
            {
                Posted[id] = notification;
            }
            Screen.Print("notification: " + notification.Title + ": " + notification.Text
                + (notification.ContentIntent == null ? "" : " (" + notification.ContentIntent.Intent.Data + ")"));
        }
    }
}
