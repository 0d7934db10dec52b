/*
 * Calls InternetAccess and AppVersionUtil.checkVersion against the app server replacement, after
 * seeding the server's lsyt/android folder with settings, installers or nothing. The tests then
 * check the answers, the files saved on the device, the uploads stored by the server and the
 * notifications posted. StartSigned sets the app's certificate, and Installer builds test
 * installers that carry a given one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Android.App;
using Android.Content;
using StandIn;
using Xunit;

namespace Peltalix.Tests
{
    /// <summary>InternetAccess and the update check against the app server replacement.</summary>
    public class ServerTests
    {
        /// <summary>
        /// Names both the server's packages folder and the package written into each test
        /// installer's manifest.
        /// </summary>
        private const string Package = "com.peltalix.mobile";

        [Fact]
        public void DownloadSettingInfo_WritesTheNewerFile_AndAnswersZeroWhenNoneIsNewer()
        {
            using AppServer.Server server = TestDevice.StartServer(out string folder);
            TestDevice.Start("SN1", TestDevice.Preset());
            Directory.CreateDirectory(Path.Combine(folder, "lsyt/android/settings"));
            File.WriteAllText(Path.Combine(folder, "lsyt/android/settings/a.xml"), "<settings />");
            string saved = Path.Combine(TestDevice.Storage, "settings.xml");
            // The old file is longer than the new one, so the equality below also shows that no
            // tail of it is left.
            File.WriteAllText(saved, "<settings>an older and longer file</settings>");

            // With an empty date every file qualifies, since any non-empty time stamp compares
            // ordinally above "". The server sends the newest, so datacnt is 1.
            InternetAccessResult first = new InternetAccess().DownloadSettingInfo("", saved);
            Assert.Equal("1", first.Datacnt);
            Assert.Equal("<settings />", File.ReadAllText(saved));

            // Deleting the file first shows that the second call writes nothing. When the date
            // passed is a.xml's own time stamp, the server's strict comparison finds no newer
            // file.
            File.Delete(saved);
            InternetAccessResult second = new InternetAccess().DownloadSettingInfo(first.LastDownloadDate, saved);
            Assert.Equal("0", second.Datacnt);
            Assert.False(File.Exists(saved));
        }

        [Fact]
        public void RegisteTerminal_AnswersOneNumberPerSerial()
        {
            using AppServer.Server server = TestDevice.StartServer();
            TestDevice.Start("SN1", TestDevice.Preset());

            Assert.Equal("1", new InternetAccess().RegisteTerminal().ResponseContent);
            App.mDeviceInfo.SerialNo = "SN2";
            Assert.Equal("2", new InternetAccess("13800000000").RegisteTerminal().ResponseContent);
            App.mDeviceInfo.SerialNo = "SN1";
            Assert.Equal("1", new InternetAccess().RegisteTerminal().ResponseContent);
        }

        [Fact]
        public void UploadErrorFile_SendsTheZippedLogs_AndEmptiesTheFolder()
        {
            using AppServer.Server server = TestDevice.StartServer(out string folder);
            SystemSetting preset = TestDevice.Preset();
            TestDevice.Start("SN1", preset);
            string errors = Path.Combine(preset.Data_path, "Error");
            Directory.CreateDirectory(errors);
            File.WriteAllText(Path.Combine(errors, "a.log"), "first");
            File.WriteAllText(Path.Combine(errors, "b.log"), "second");
            File.WriteAllText(Path.Combine(errors, "c.txt"), "not a log");

            // Only the .log files are zipped, yet the folder ends up empty, c.txt included.
            Assert.True(new InternetAccess().UploadErrorFile());
            Assert.Empty(Directory.GetFileSystemEntries(errors));
            string[] uploads = Directory.GetFiles(Path.Combine(folder, "lsyt/android/errors"));
            using (ZipArchive zip = ZipFile.OpenRead(Assert.Single(uploads)))
            {
                Assert.Equal(new[] { "a.log", "b.log" }, zip.Entries.Select(e => e.Name));
            }

            // The server stores each upload before checking its hash, so still one stored file
            // means this second call, with nothing to send, sent nothing yet returned true.
            Assert.True(new InternetAccess().UploadErrorFile());
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "lsyt/android/errors")));
        }

        [Fact]
        public void PackageVersionCheck_AnswersTheNewestVersion_AndDownloadProgramItsInstaller()
        {
            using AppServer.Server server = TestDevice.StartServer(out string folder);
            TestDevice.Start("SN1", TestDevice.Preset());
            // Folders are compared as versions, so 1.10 beats 1.9 although it sorts first as text.
            // The 2.0 folder has no installer and is passed over.
            Installer(folder, "1.9", "old");
            Installer(folder, "1.10", "new");
            Directory.CreateDirectory(Path.Combine(folder, "lsyt/android/packages", Package, "2.0"));
            string saved = Path.Combine(TestDevice.Storage, "Peltalix.apk");

            Assert.Equal("1.10", new InternetAccess().PackageVersionCheck(Package).ResponseContent);
            Assert.Equal("0", new InternetAccess().PackageVersionCheck("other.package").Datacnt);
            Assert.Equal("1", new InternetAccess().DownloadProgram(Package, saved).Datacnt);
            // Installer reads an existing file back without rebuilding it, so this compares
            // against the 1.10 file the server sent.
            Assert.Equal(Installer(folder, "1.10", "new"), File.ReadAllBytes(saved));
        }

        [Fact]
        public void EveryCall_GivesStatusMinusOne_WhenTheServerCannotBeReached()
        {
            // No server is started here, so every call fails. The upload returns false and leaves
            // the log in place.
            SystemSetting preset = TestDevice.Preset();
            TestDevice.Start("SN1", preset);
            string saved = Path.Combine(TestDevice.Storage, "saved");
            Directory.CreateDirectory(Path.Combine(preset.Data_path, "Error"));
            File.WriteAllText(Path.Combine(preset.Data_path, "Error/a.log"), "kept");

            Assert.Equal("-1", new InternetAccess().DownloadSettingInfo("", saved).Status);
            Assert.Equal("-1", new InternetAccess().RegisteTerminal().Status);
            Assert.Equal("-1", new InternetAccess().PackageVersionCheck(Package).Status);
            Assert.Equal("-1", new InternetAccess().DownloadProgram(Package, saved).Status);
            Assert.False(new InternetAccess().UploadErrorFile());
            Assert.True(File.Exists(Path.Combine(preset.Data_path, "Error/a.log")));
        }

        [Fact]
        public void CheckVersion_ReplacesABadlySignedInstaller_NotifiesInstall_ThenFindsItAtOnce()
        {
            using AppServer.Server server = TestDevice.StartServer(out string folder);
            Screen screen = StartSigned("CERT-A");
            Installer(folder, "2.0", "CERT-A");
            string downloaded = Path.Combine(App.mDeviceInfo.SystemPath, "Update/2.0/Peltalix.apk");
            Directory.CreateDirectory(Path.GetDirectoryName(downloaded));
            // The B-signed installer is built in another folder so the server's 2.0 stays signed
            // with A. It is placed where a finished 2.0 download lies.
            File.WriteAllBytes(downloaded, Installer(Path.Combine(TestDevice.Storage, "other"), "2.0", "CERT-B"));

            AppVersionUtil.checkVersion();
            screen.Loop.WaitIdle();
            Assert.Equal(Installer(folder, "2.0", "CERT-A"), File.ReadAllBytes(downloaded));
            Assert.Equal(AppResources.NotifyUpdateInstallTitle, Notifications().Posted[0].Title);
            Assert.Equal("file://" + downloaded, Notifications().Posted[0].ContentIntent.Intent.Data.ToString());

            Notifications().Posted.Clear();
            // With the good installer already present, the notification is posted again without
            // waiting on the loop, and the download service has still started only once.
            AppVersionUtil.checkVersion();
            Assert.Equal(AppResources.NotifyUpdateInstallTitle, Notifications().Posted[0].Title);
            Assert.Equal(1, screen.Count("service started: Peltalix.Droid.DownloadUpdateService"));
        }

        [Fact]
        public void CheckVersion_DeletesAnInstallerSignedOtherwise_AndNotifiesTheError()
        {
            using AppServer.Server server = TestDevice.StartServer(out string folder);
            Screen screen = StartSigned("CERT-A");
            // The server's installer is signed with B while the app has A.
            Installer(folder, "2.0", "CERT-B");

            AppVersionUtil.checkVersion();
            screen.Loop.WaitIdle();
            Assert.False(File.Exists(Path.Combine(App.mDeviceInfo.SystemPath, "Update/2.0/Peltalix.apk")));
            Assert.Equal(AppResources.NotifyUpdateDownloadErrorTitle, Notifications().Posted[0].Title);
            Assert.Equal(AppResources.NotifyUpdateDownloadError, Notifications().Posted[0].Text);
        }

        [Fact]
        public void CheckVersion_DoesNothing_WithoutAVersionOnTheServer()
        {
            using AppServer.Server server = TestDevice.StartServer();
            Screen screen = StartSigned("CERT-A");

            // With no package folder the check gets no data, so nothing is posted and no Update
            // folder is made.
            AppVersionUtil.checkVersion();
            screen.Loop.WaitIdle();
            Assert.Empty(Notifications().Posted);
            Assert.False(Directory.Exists(Path.Combine(App.mDeviceInfo.SystemPath, "Update")));
        }

        /// <summary>Starts the app installed with the given certificate, with no notification shown.</summary>
        private static Screen StartSigned(string certificate)
        {
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            string file = Path.Combine(TestDevice.Storage, "app.cert");
            File.WriteAllText(file, certificate);
            // The variable is process-wide, so it stays set for later tests in the same process.
            // The clear below leaves only notifications that come after start.
            Environment.SetEnvironmentVariable("ANDROID_APP_CERT", file);
            Notifications().Posted.Clear();
            return screen;
        }

        private static NotificationManager Notifications()
        {
            return (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);
        }

        /// <summary>An installer of the app signed with the certificate, in the server's version folder.</summary>
        private static byte[] Installer(string folder, string version, string certificate)
        {
            string file = Path.Combine(folder, "lsyt/android/packages", Package, version, "Peltalix.apk");
            // An existing file is never rebuilt, so a later call with the same version returns its
            // bytes whatever certificate is passed.
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // An APK is a zip, so this builds one with a manifest naming the package and the
                // certificate text in META-INF/CERT.RSA.
                using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open()))
                    {
                        writer.Write("<manifest package=\"" + Package + "\" />");
                    }
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("META-INF/CERT.RSA").Open()))
                    {
                        writer.Write(certificate);
                    }
                }
            }
            return File.ReadAllBytes(file);
        }
    }
}
