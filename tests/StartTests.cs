/*
 * Drives the whole app through TestDevice: each test starts or restarts it on a fresh storage
 * folder under a given serial number, then acts on the returned Screen with text commands such as
 * "tap", "type", "back", "cancel" and "accept". Each test then checks the page on top, the logged
 * lines and the setting file written to storage. The statics App.mDeviceInfo and
 * App.mSystemSetting hold what start-up read, so these tests depend on TestDevice running them one
 * at a time.
 */
using System.IO;
using Microsoft.AppCenter;
using StandIn;
using Xamarin.Forms;
using Xunit;

namespace Peltalix.Tests
{
    /// <summary>Launch, start-up and the settings page.</summary>
    public class StartTests
    {
        [Fact]
        public void Launch_StartsMainActivity_FillsDeviceInfo_StartsAppCenter()
        {
            // A serial other than the default SN1 shows that the device info follows the
            // ANDROID_SERIAL value that Restart sets.
            Screen screen = TestDevice.Start("SN-L");

            Assert.Equal("launch: Peltalix.Droid.MainActivity", screen.Lines[0]);
            Assert.Equal("SN-L", App.mDeviceInfo.SerialNo);
            Assert.Equal("1.0", App.mDeviceInfo.AppVersion);
            // The system path sits under the folder that Restart passes as EXTERNAL_STORAGE, which
            // is the fresh Storage folder.
            Assert.Equal(Path.Combine(TestDevice.Storage, "Peltalix/mobile/Setting"), App.mDeviceInfo.SystemPath);
            // The services are compared as a sequence, so the order matters: Analytics first, then
            // Crashes.
            Assert.Equal(new[] { typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes) }, AppCenter.StartedServices);
        }

        [Fact]
        public void FirstStart_WritesTheEncryptedDefaultSetting_AndWaitsForTheSettingsSave()
        {
            // No preset is given, so the storage folder has no setting file and the app writes its
            // default one.
            Screen screen = TestDevice.Start();

            Assert.IsType<SystemSettingPage>(screen.TopPage);
            // The file on disk is encrypted, so the field name never shows as plain text. Saved
            // decrypts it through FileUtil.ReadFile and gives back the default server address.
            Assert.DoesNotContain("Server_addr", File.ReadAllText(TestDevice.SettingFile));
            Assert.Equal("www.appserver.example", TestDevice.Saved.Server_addr);

            // The save succeeds once only a data path is typed. That path is placed inside the
            // fresh storage folder.
            screen.Do("type data_path " + TestDevice.Storage + "/data");
            screen.Do("tap saveButton");
            Assert.IsType<MainPage>(screen.TopPage);
            Assert.Equal("http://www.appserver.example:800/lsyt/mobile.php", App.mSystemSetting.Server_URL);
        }

        [Fact]
        public void ChangedDevice_WaitsForTheSettingsSave_ThenStartsStraightToTheMainPage()
        {
            TestDevice.Start("SN-A");
            // The same storage keeps the setting file saved for SN-A. Under SN-B the app asks for
            // the settings again.
            Screen screen = TestDevice.Restart("SN-B");
            // The startup page stays under the modal settings page, so its message and progress
            // can still be read while the app waits for the save.
            AppStartupPage startup = (AppStartupPage)((NavigationPage)screen.App.MainPage).CurrentPage;

            Assert.IsType<SystemSettingPage>(screen.TopPage);
            Assert.Equal(AppResources.MsgAppStartupReadingSystemSetting, startup.FindByName<Label>("msgLable").Text);
            // While it waits, progress holds at 0.1, compared to three decimal places.
            Assert.Equal(0.1, startup.FindByName<ProgressBar>("iniProgress").Progress, 3);
            Assert.Equal("SN-B", screen.Find<Label>("serial_number").Text);

            screen.Do("type data_path " + TestDevice.Storage + "/data");
            screen.Do("tap saveButton");
            Assert.IsType<MainPage>(screen.TopPage);
            Assert.Equal("SN-B", TestDevice.Saved.Serial_number);

            // With the same serial and a saved setting, start-up goes straight to MainPage and the
            // log never shows the settings page.
            screen = TestDevice.Restart("SN-B");
            Assert.IsType<MainPage>(screen.TopPage);
            Assert.Equal(0, screen.Count("page: SystemSettingPage"));
        }

        [Fact]
        public void SettingsPage_ShowsTheSavedSettings_WithoutCancelWhenNoFileExists()
        {
            // The preset is written as the SN1 setting file before launch, so start-up skips the
            // settings page.
            SystemSetting preset = TestDevice.Preset();
            preset.Terminal_number = "12";
            preset.Phone_number = "13800000000";
            Screen screen = TestDevice.Start("SN1", preset);
            screen.Do("tap settingImg");

            // The label wraps the terminal number in full-width parentheses, so "12" shows as
            // （12）.
            Assert.Equal("（12）", screen.Find<Label>("terminal_number").Text);
            Assert.Equal("13800000000", screen.Find<Entry>("phone_number").Text);
            Assert.Equal(TestDevice.Port.ToString(), screen.Find<Entry>("server_port").Text);
            // Cancel is offered because a setting file exists.
            Assert.True(screen.Shows("cancelImg"));

            screen.Do("tap cancelImg");
            // With the file deleted while the app runs, the next opening hides cancel, and back
            // then leaves the settings page on top.
            File.Delete(TestDevice.SettingFile);
            screen.Do("tap settingImg");
            Assert.False(screen.Shows("cancelImg"));
            screen.Do("back");
            Assert.IsType<SystemSettingPage>(screen.TopPage);
        }

        [Fact]
        public void Save_ShowsTheAlertOfEachBadField_AndStays()
        {
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            screen.Do("tap settingImg");
            var cases = new[]
            {
                ("server_addr", "", AppResources.ErrorEmptyServerAddr),
                ("server_addr", "http://", AppResources.ErrorEmptyServerAddr),
                ("server_port", "0", AppResources.ErrorInvalidServerPort),
                ("server_port", "70000", AppResources.ErrorInvalidServerPort),
                ("server_port", "abc", AppResources.ErrorInvalidServerPort),
                ("server_entry", "lsyt/a b.php", AppResources.ErrorInvalidServerEntry),
                ("data_path", "", AppResources.ErrorEmptyDataFolder),
                ("data_path", "/proc/peltalix", AppResources.ErrorInvalidDataFolder),
            };
            // Each case types one bad value, expects its alert, dismisses it and types the old
            // text back, so only one field is ever bad when save is tapped.
            foreach (var (field, text, error) in cases)
            {
                string good = screen.Find<Entry>(field).Text;
                screen.Do("type " + field + " " + text);
                screen.Do("tap saveButton");
                // The alert line holds the title, the message and its single button in brackets.
                Assert.Equal("alert: 错误: " + error + " [关闭]", screen.Last());
                screen.Do("cancel");
                screen.Do("type " + field + " " + good);
            }
            Assert.IsType<SystemSettingPage>(screen.TopPage);
        }

        [Fact]
        public void Save_NormalisesTheFields_WritesTheSetting_AndClosesTheModal()
        {
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            screen.Do("tap settingImg");
            screen.Do("type server_addr http://127.0.0.2");
            screen.Do("type server_port :8080");
            screen.Do("type server_entry LSYT/Index.php?a=1");
            screen.Do("tap saveButton");

            Assert.IsType<MainPage>(screen.TopPage);
            Assert.Equal("http://127.0.0.2:8080/lsyt/index.php?a=1", App.mSystemSetting.Server_URL);
            // The file keeps the bare port number, 8080.
            Assert.Equal("8080", TestDevice.Saved.Server_port);
        }

        [Fact]
        public void Cancel_ClosesWhenUnchanged_AndAsksWhenChanged()
        {
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            screen.Do("tap settingImg");
            // Nothing was changed, so cancel closes without asking.
            screen.Do("tap cancelImg");
            Assert.IsType<MainPage>(screen.TopPage);

            screen.Do("tap settingImg");
            screen.Do("type phone_number 123");
            // A changed field makes back ask for confirmation. Cancelling that question keeps the
            // settings page.
            screen.Do("back");
            Assert.StartsWith("alert: 确认: " + AppResources.ConfirmSystemSettingChange, screen.Last());
            screen.Do("cancel");
            Assert.IsType<SystemSettingPage>(screen.TopPage);

            screen.Do("tap cancelImg");
            // Accepting drops the change. The file still has no phone number, as Preset sets none.
            screen.Do("accept");
            Assert.IsType<MainPage>(screen.TopPage);
            Assert.Null(TestDevice.Saved.Phone_number);
        }
    }
}
