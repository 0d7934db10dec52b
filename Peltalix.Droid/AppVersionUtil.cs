/*
 * Checks the server for a newer build of this app's package and offers it for installation through
 * a notification. checkVersion asks for the latest version, stores it and a per-version folder in
 * static fields, and then either offers an installer already in that folder or starts
 * DownloadUpdateService. downloadUpdateFile fetches the package into that same folder, so it
 * relies on an earlier successful checkVersion in the same process. Before any installer is
 * offered, IsSignedLikeInstalledPackage must find this app's package name and signatures in it; a
 * file that fails is deleted.
 */
using System;
using System.IO;

using Android.App;
using Android.Net;
using Android.Content;
using Android.Content.PM;
using Peltalix.Droid;

namespace Peltalix {
    public class AppVersionUtil {

        private const string UPDATE_DOWNLOAD_FOLDER = "Update/";
        private const string FILE_NAME_UPDATE_INSTALLER = "Peltalix.apk";

        /// <summary>
        /// Set once in the static constructor from the application context. It is sent as the "pkg"
        /// value and is also the package name a downloaded archive must carry.
        /// </summary>
        private static readonly String mPackageName;

        /// <summary>
        /// The server's response text from the version check, used as the name of the per-version
        /// sub-folder.
        /// </summary>
        private static String mLastVersion;
        /// <summary>
        /// Holds &lt;SystemPath&gt;/Update/&lt;version&gt;. Only checkVersion assigns it and
        /// downloadUpdateFile reads it; while it is null, the Path.Combine there throws
        /// ArgumentNullException.
        /// </summary>
        private static String mUpdateFilePath;

        static AppVersionUtil() {
            mPackageName = global::Android.App.Application.Context.PackageName;
        }

        public static void checkVersion() {
            try {
                InternetAccess ia = new InternetAccess();
                InternetAccessResult iar = ia.PackageVersionCheck(mPackageName);

                // DoHttpAccess reports any caught exception, such as a timeout or no network, as
                // Status "-1", so there is nothing to act on.
                if (iar.Status == "-1") {
                    return;
                }

                // Datacnt comes from the "peltalix-datacnt" response header. Only "1" counts as a
                // version being available; "0", null or an empty value leave the static fields
                // unchanged.
                if (iar.Datacnt == "1") {
                    mLastVersion = iar.ResponseContent;
                    // A system path S and the response "2.1" give S/Update/2.1, so each version
                    // gets its own folder and an installer saved for another version is not found
                    // here.
                    mUpdateFilePath = Path.Combine(App.mDeviceInfo.SystemPath, UPDATE_DOWNLOAD_FOLDER, mLastVersion);
                    if (!Directory.Exists(mUpdateFilePath)) {
                        Directory.CreateDirectory(mUpdateFilePath);
                    }
                    // 查找已存在Installer文件
                    string installfile = Path.Combine(mUpdateFilePath, FILE_NAME_UPDATE_INSTALLER);
                    // An installer left from an earlier run is offered directly if it passes the
                    // signature check; otherwise it is deleted so the service downloads a fresh
                    // copy.
                    if (File.Exists(installfile)) {
                        if (IsSignedLikeInstalledPackage(installfile)) {
                            NotifyInstall(AppResources.NotifyUpdateInstall, installfile);
                            return;
                        }
                        File.Delete(installfile);
                    }

                    // The service is started on the application context rather than on an
                    // activity.
                    Intent intentService = new Intent(Application.Context.ApplicationContext , typeof(DownloadUpdateService));
                    Application.Context.ApplicationContext.StartService(intentService);
                }
            } catch (Exception ex) {
            }
        }

        /// <summary>
        /// Returns true only when the server answers Datacnt "1" and the saved file passes the
        /// signature check. "0" shows the download-error notification. Any other value, including a
        /// failed request where Datacnt stays empty, returns false with no notification.
        /// </summary>
        public static bool downloadUpdateFile() {
            string downloadfile = Path.Combine(mUpdateFilePath, FILE_NAME_UPDATE_INSTALLER);
            InternetAccess ia = new InternetAccess();
            InternetAccessResult iar = ia.DownloadProgram(mPackageName, downloadfile);

            if (iar.Datacnt == "1") {
                // A failing download is removed before the error is shown, so it cannot later be
                // offered by checkVersion.
                if (!IsSignedLikeInstalledPackage(downloadfile)) {
                    if (File.Exists(downloadfile)) { File.Delete(downloadfile); }
                    NotifyMessage(AppResources.NotifyUpdateDownloadError);
                    return false;
                }
                NotifyInstall(AppResources.NotifyUpdateInstall, downloadfile);
                return true;
            } else if (iar.Datacnt == "0") {
                NotifyMessage(AppResources.NotifyUpdateDownloadError);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Accepts an archive only if its package name equals this app's and its signatures match
        /// the installed package's: same count, and each archive signature is found among the
        /// installed ones. For example, installed {A} and archive {A,B} fails on count, while
        /// archive {B} passes the count but fails Contains. Any exception, for example from
        /// GetPackageInfo, yields false.
        /// </summary>
        private static bool IsSignedLikeInstalledPackage(string pFilePath) {
            try {
                PackageManager pm = Application.Context.PackageManager;
                PackageInfo archive = pm.GetPackageArchiveInfo(pFilePath, PackageInfoFlags.Signatures);
                if (archive == null || archive.PackageName != mPackageName || archive.Signatures == null || archive.Signatures.Count == 0) {
                    return false;
                }
                PackageInfo installed = pm.GetPackageInfo(mPackageName, PackageInfoFlags.Signatures);
                if (installed == null || installed.Signatures == null || installed.Signatures.Count != archive.Signatures.Count) {
                    return false;
                }
                foreach (Signature sig in archive.Signatures) {
                    if (!installed.Signatures.Contains(sig)) {
                        return false;
                    }
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Uses notification id 0, as NotifyInstall does, so a new update notification replaces any
        /// earlier one still shown. Auto-cancel removes it when tapped.
        /// </summary>
        private static void NotifyMessage(string pMessage) {
            NotificationManager nm = (NotificationManager)Android.App.Application.Context.GetSystemService(Android.App.Application.NotificationService);

            Notification.Builder builder = new Notification.Builder(Application.Context.ApplicationContext);

            builder.SetTicker(AppResources.NotifyUpdateCommonTicker);
            builder.SetSmallIcon(Resource.Drawable.MC4_Mainicon);

            builder.SetContentTitle(AppResources.NotifyUpdateDownloadErrorTitle);
            builder.SetContentText(pMessage);

            builder.SetDefaults(NotificationDefaults.Sound | NotificationDefaults.Lights);
            builder.SetAutoCancel(true);

            nm.Notify(0, builder.Build());
        }

        /// <summary>
        /// A tap on the notification starts a view intent for the file, typed as an Android package
        /// archive, so the system installer opens it. NewTask is set because the intent is started
        /// from the notification rather than from an activity.
        /// </summary>
        private static void NotifyInstall(string pMessage, string pFilePath) {
            NotificationManager nm = (NotificationManager)Android.App.Application.Context.GetSystemService(Android.App.Application.NotificationService);

            // 通知中附加Intent，打开文件！
            Intent installerIntent = new Intent(Intent.ActionView);
            installerIntent.SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(pFilePath)), "application/vnd.android.package-archive");
            installerIntent.SetFlags(ActivityFlags.NewTask);

            PendingIntent pendingIntent = PendingIntent.GetActivity(Application.Context.ApplicationContext, 0, installerIntent, 0);

            Notification.Builder builder = new Notification.Builder(Application.Context.ApplicationContext);

            builder.SetContentIntent(pendingIntent);
            builder.SetTicker(AppResources.NotifyUpdateCommonTicker);
            builder.SetSmallIcon(Resource.Drawable.MC4_Mainicon);

            builder.SetContentTitle(AppResources.NotifyUpdateInstallTitle);
            builder.SetContentText(pMessage);

            builder.SetDefaults(NotificationDefaults.Sound | NotificationDefaults.Lights);
            builder.SetAutoCancel(true);

            nm.Notify(0, builder.Build());
        }
    }
}
