/*
 * Runs the startup sequence for AppStartupPage and is registered as the Xamarin.Forms dependency
 * for IPageAppStart. initApp makes sure the system folder exists and writes a default setting file
 * on first run. It opens the setting page modally when that file is new or its stored serial
 * number differs from this device's, then loads the file into App.mSystemSetting while reporting
 * progress to the caller page. setCaller must be given an AppStartupPage before initApp, which
 * casts mCallerPage to that type.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using System.IO;

using XLabs.Forms.Controls;
using System.Xml.Serialization;

[assembly: Dependency(typeof(Peltalix.PageAppStart))]
namespace Peltalix {
    public class PageAppStart : IPageAppStart {

        public ContentPage mCallerPage {
            get;
            set;
        }

        public void setCaller(ContentPage pCallerPage) {
            mCallerPage = pCallerPage;
        }

        /// <summary>
        /// Completes only when something sets a result on the page's task source, as saveSetting
        /// does with true, so awaiting it holds startup until the settings are saved.
        /// </summary>
        public async Task<bool> openSystemSetting() {
            SystemSettingPage ssp = new SystemSettingPage();
            ssp.mTaskCompletaionSource = new TaskCompletionSource<bool>();

            await App.BaseRootPage.Navigation.PushModalAsync(ssp);

            return await ssp.mTaskCompletaionSource.Task;
        }

        public async Task<bool> initApp() {
            AppStartupPage asp = (AppStartupPage)mCallerPage;

            // 1 Device Info

            await asp.setProgress(0.01);

            String _systemPath = App.mDeviceInfo.SystemPath;
            if (!Directory.Exists(_systemPath)) {
                Directory.CreateDirectory(_systemPath);
            }

            // 2 Load System Setting

            await asp.setProgress(0.1);

            // 2.1 Get System Instance Information
            await asp.setMessageText(AppResources.MsgAppStartupReadingSystemSetting);
            bool is_changed_device = false;

            // 2-1.1 Load Information from Setting File.
            string _systemSettingFile = Path.Combine(_systemPath, App.FILE_NAME_SYS_SETTING);
            if (!File.Exists(_systemSettingFile)) {
                SystemSetting defaultSetting = new SystemSetting();
                defaultSetting.Server_addr = "www.appserver.example";
                defaultSetting.Server_port = "800";
                defaultSetting.Server_entry = "lsyt/mobile.php";

                FileUtil.WriteFile(_systemSettingFile, SerializerHelper<SystemSetting>.ObjectToXml(defaultSetting));
                is_changed_device = true;
            } else {
                SystemSetting oldSetting = SerializerHelper<SystemSetting>.XmlToObject(FileUtil.ReadFile(_systemSettingFile));
                // A setting file carried over from another device, or saved without a serial
                // number, sends the user back through the setting page.
                if (App.mDeviceInfo.SerialNo != oldSetting.Serial_number) {
                    is_changed_device = true;
                }
            }

            // 2.1.3 Setup Device NO => Setup if device has been changed (first run).
            if (is_changed_device) {
                await this.openSystemSetting();
            }

            await asp.setProgress(0.9);
            // The file is read again after the setting page closes, so values saved there are the
            // ones used.
            App.mSystemSetting = SerializerHelper<SystemSetting>.XmlToObject(FileUtil.ReadFile(_systemSettingFile));

            await asp.setProgress(1);
            await asp.setMessageText(AppResources.MsgAppStartupInitFinished);
            return true;
        }

        /// <summary>
        /// Posts the message only when the caller's runtime type is exactly AppStartupPage. Because
        /// it is async void, callers cannot await it or observe its exceptions.
        /// </summary>
        private async void setStatusMsg(string msg) {
            if (mCallerPage != null && mCallerPage.GetType() == typeof(AppStartupPage)) {
                await ((AppStartupPage)mCallerPage).setMessageText(msg);
            }
        }
    }
}
