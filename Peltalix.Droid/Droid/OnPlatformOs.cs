/*
 * Android side of the platform services the shared code reaches through IOnPlatformOs, registered
 * with Xamarin.Forms' DependencyService by the assembly attribute; getDeviceInfo fills the shared
 * App.mDeviceInfo from the build, the installed package and external storage.
 */
using System;
using System.IO;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(Peltalix.Droid.OnPlatformOs))]
namespace Peltalix.Droid {
    public class OnPlatformOs : IOnPlatformOs {

        public void getDeviceInfo() {
            Android.Content.Context tContext = Android.App.Application.Context;

            App.mDeviceInfo.SerialNo = Build.Serial;
            App.mDeviceInfo.ModelName = Build.Model;
            App.mDeviceInfo.AppVersion = tContext.PackageManager.GetPackageInfo(tContext.PackageName, 0).VersionName;
            App.mDeviceInfo.DocRoot = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            // Built from DocRoot, so DocRoot has to be set on the line before.
            App.mDeviceInfo.SystemPath = Path.Combine(App.mDeviceInfo.DocRoot, App.APP_RELATIVE_PATH, App.FOLDER_NAME_SETTING);
        }

        public void outputLog(string pMessage) {
            Console.WriteLine(pMessage);
        }

        public void closeApp() {
            ((Android.App.Activity)Xamarin.Forms.Forms.Context).Finish();
        }
    }
}
