/*
 * Backs SystemSettingPage as the IPageSystemSetting dependency. initSystemSetting loads the
 * setting file, or a new SystemSetting when none exists, into the page's named controls.
 * saveSetting writes the page's edited copy to the file, reloads it into App.mSystemSetting and
 * completes the task source that openSystemSetting awaits. checkDatapath tests a folder by
 * creating it and then removing it. setCaller must be given the SystemSettingPage before the other
 * methods, which cast it.
 */
using System;

using Xamarin.Forms;

using System.IO;
using System.Security.AccessControl;
using XLabs.Forms.Controls;

[assembly: Dependency(typeof(Peltalix.PageSystemSetting))]
namespace Peltalix {
    public class PageSystemSetting : IPageSystemSetting {

        public ContentPage mCallerPage {
            get;
            set;
        }

        public void setCaller(ContentPage callerpage) {
            mCallerPage = callerpage;
        }

        public void initSystemSetting() {
            SystemSettingPage ssPage = (SystemSettingPage)mCallerPage;

            /// System Setting XML file.
            string fileSystemSetting = Path.Combine(App.mDeviceInfo.SystemPath, App.FILE_NAME_SYS_SETTING);
            SystemSetting systemSetting;
            if (!File.Exists(fileSystemSetting)) {
                systemSetting = new SystemSetting();
                // With no setting file yet, the cancel image button is hidden.
                ssPage.FindByName<ImageButton>("cancelImg").IsVisible = false;
            } else {
                systemSetting = SerializerHelper<SystemSetting>.XmlToObject(FileUtil.ReadFile(fileSystemSetting));
            }

            ssPage.mSystemSetting = systemSetting;

            Entry tel_no = ssPage.FindByName<Entry>("phone_number");
            tel_no.Text = systemSetting.Phone_number;

            Label serialno = ssPage.FindByName<Label>("serial_number");
            serialno.Text = App.mDeviceInfo.SerialNo;

            Label terminal_number = ssPage.FindByName<Label>("terminal_number");
            // A terminal number "12" is shown as "（12）"; a null or empty one shows nothing.
            terminal_number.Text = string.IsNullOrEmpty(systemSetting.Terminal_number) ? "" : string.Format("（{0}）", systemSetting.Terminal_number);

            Entry data_path = ssPage.FindByName<Entry>("data_path");
            data_path.Text = systemSetting.Data_path;

            Entry server_addr = ssPage.FindByName<Entry>("server_addr");
            server_addr.Text = systemSetting.Server_addr;

            Entry server_port = ssPage.FindByName<Entry>("server_port");
            server_port.Text = systemSetting.Server_port;

            Entry server_entry = ssPage.FindByName<Entry>("server_entry");
            server_entry.Text = systemSetting.Server_entry;
        }

        public void saveSetting() {
            SystemSettingPage sspage = (SystemSettingPage)mCallerPage;

            // 2 保存系统配置文件（主程序使用 App.mSystemSetting）
            string file = Path.Combine(App.mDeviceInfo.SystemPath, App.FILE_NAME_SYS_SETTING);
            // Serializes mSystemSettingUpd rather than mSystemSetting. Reading the file back makes
            // App.mSystemSetting match exactly what was written.
            FileUtil.WriteFile(file, SerializerHelper<SystemSetting>.ObjectToXml(sspage.mSystemSettingUpd));
            App.mSystemSetting = SerializerHelper<SystemSetting>.XmlToObject(FileUtil.ReadFile(file));

            if (sspage.mTaskCompletaionSource != null) {
                // TrySetResult does not throw when the task is already complete, so saving twice
                // is harmless. The source is null when the page was not opened through
                // openSystemSetting.
                sspage.mTaskCompletaionSource.TrySetResult(true);
            }
        }

        /// <summary>
        /// Check the folder path is under Read / Write mode
        /// </summary>
        /// <param name="pFolder"></param>
        /// <returns></returns>
        public bool checkDatapath(string pFolder) {
            // Rejects null, empty, and paths made only of slashes, spaces or other whitespace,
            // such as "/ /".
            if (string.IsNullOrEmpty(pFolder) || string.IsNullOrWhiteSpace(pFolder.Replace("/", "").Replace(" ", ""))) {
                return false;
            }

            string fullpath;
            // Combining with "" leaves pFolder unchanged.
            fullpath = Path.Combine(pFolder, "");

            if (Directory.Exists(fullpath)) {
                // An existing folder is accepted without any write test.
                return true;
            }

            try {
                try {
                    Directory.CreateDirectory(fullpath);
                    return true;
                } catch (Exception) {
                    /// 添加写的权限
                    if (Directory.Exists(pFolder)) {
                        var dinfo = new DirectoryInfo(pFolder);
                        DirectorySecurity dsecurity = dinfo.GetAccessControl();
                        dsecurity.AddAccessRule(new FileSystemAccessRule("Everyone", FileSystemRights.Write, AccessControlType.Allow));
                        dinfo.SetAccessControl(dsecurity);
                    }
                }

                // Second attempt after the first creation failed.
                if (!Directory.Exists(fullpath)) {
                    Directory.CreateDirectory(fullpath);
                }
                return true;
            } catch (Exception) {
                return false;
            } finally {
                // The test folder is removed again, so a true result leaves nothing behind; the
                // check proves only that the folder could be created.
                if (Directory.Exists(fullpath)) {
                    Directory.Delete(fullpath);
                }
            }
        }

    }
}
