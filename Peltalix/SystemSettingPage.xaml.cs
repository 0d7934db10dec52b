/*
 * Edits system settings shown as form fields and validates them before a platform helper saves
 * them. The helper is registered through setCaller, then initSystemSetting runs. Cancel compares
 * each field with mSystemSetting and asks for confirmation before discarding changes. Save
 * normalizes the server address, port and entry in place and stops at the first invalid field with
 * an alert; otherwise it builds mSystemSettingUpd and calls saveSetting. A visible cancel button
 * marks the page as opened from the main page, where closing is allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace Peltalix
{
    /// <summary>
    /// 系统设置
    /// </summary>
    public partial class SystemSettingPage : BaseContentPage
    {
        /// <summary>
        /// The settings as loaded; cancel_Tapped compares fields against it, so it must be set
        /// before cancel can be tapped.
        /// </summary>
        public SystemSetting mSystemSetting { get; set; }

        /// <summary>
        /// Rebuilt on each successful save, just before saveSetting.
        /// </summary>
        public SystemSetting mSystemSettingUpd { get; set; }

        public TaskCompletionSource<bool> mTaskCompletaionSource { get; set; }

        public PopupLayout mPopupLayout { get; set; }

        /// <summary>
        /// Folder names that getCurrentAbsolutePath joins into a path.
        /// </summary>
        public List<string> mDatapathFolders { get; set; }

        public Label mCurrentPathLabel { get; set; }

        public ContentPage mParentPage { get; set; } // from main page only

        private IPageSystemSetting mPageSystemSettingUtil = null;

        public SystemSettingPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            mPopupLayout = this.Content as PopupLayout;

            mPageSystemSettingUtil = DependencyService.Get<IPageSystemSetting>();
            mPageSystemSettingUtil.setCaller(this);
            mPageSystemSettingUtil.initSystemSetting();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this, true);
        }

        private async void cancel_Tapped(object sender, EventArgs e)
        {
            // The terminal number is compared after bracket stripping, matching how it is saved.
            if ( (phone_number.Text != mSystemSetting.Phone_number)
                || (serial_number.Text != mSystemSetting.Serial_number)
                || (getTerminalNumber() != mSystemSetting.Terminal_number)
                || (data_path.Text != mSystemSetting.Data_path)
                || (server_addr.Text != mSystemSetting.Server_addr)
                || (server_port.Text != mSystemSetting.Server_port)
                || (server_entry.Text != mSystemSetting.Server_entry) )
            {
                bool accepted = await DisplayAlert(
                    "确认", 
                    AppResources.ConfirmSystemSettingChange, 
                    "是", 
                    "否");
                if (accepted)
                {
                    // Declining leaves the page open with the edits intact.
                    await App.BaseRootPage.Navigation.PopModalAsync();
                }
            }
            else
            {
                await App.BaseRootPage.Navigation.PopModalAsync();
            }
        }

        private void save_Tapped(object sender, EventArgs e)
        {
            string tServerAddr = server_addr.Text.Trim().Replace("http://", "");
            if (string.IsNullOrEmpty(tServerAddr))
            {
                DisplayAlert("错误", AppResources.ErrorEmptyServerAddr, "关闭");
                return;
            }

            server_addr.Text = tServerAddr;
            // The port is optional. When given, colons are removed and the value must parse within
            // 1 to 65535; ":0080" is written back as "80".
            if (!string.IsNullOrEmpty(server_port.Text))
            {
                int tServerPort = 0;
                if (!int.TryParse(server_port.Text.Trim().Replace(":",""), out tServerPort) || tServerPort < 1 || tServerPort > 65535)
                {
                    DisplayAlert("错误", AppResources.ErrorInvalidServerPort, "关闭");
                    return;
                }
                server_port.Text = tServerPort.ToString();
            }
            
            if (!string.IsNullOrEmpty(server_entry.Text))
            {
                // The entry is lowercased and written back before the pattern check, so it stays
                // lowercased in the field even when rejected.
                string tServerEntry = server_entry.Text.Trim().ToLower();
                server_entry.Text = tServerEntry;

                if(!System.Text.RegularExpressions.Regex.IsMatch(tServerEntry,"^[0-9a-z_¥.¥?¥=¥&¥/]+$"))
                {
                    DisplayAlert("错误", AppResources.ErrorInvalidServerEntry, "关闭");
                    return;
                }
            }

            if (string.IsNullOrEmpty(data_path.Text))
            {
                DisplayAlert("错误", AppResources.ErrorEmptyDataFolder, "关闭");
                return;
            }

            // Emptiness is checked first, so the platform helper never receives an empty path.
            if (!mPageSystemSettingUtil.checkDatapath(data_path.Text))
            {
                DisplayAlert("错误", AppResources.ErrorInvalidDataFolder, "关闭");
                return;
            }

            mSystemSettingUpd = new SystemSetting();
            mSystemSettingUpd.Phone_number = phone_number.Text;
            mSystemSettingUpd.Serial_number = serial_number.Text;
            mSystemSettingUpd.Terminal_number = getTerminalNumber();
            mSystemSettingUpd.Data_path = data_path.Text;
            mSystemSettingUpd.Server_addr = server_addr.Text;
            mSystemSettingUpd.Server_port = server_port.Text;
            mSystemSettingUpd.Server_entry = server_entry.Text;
            mPageSystemSettingUtil.saveSetting();


            // A visible cancel button means the page was opened from the main page, so the modal
            // is popped; otherwise the page stays open after saving.
            if (cancelImg.IsVisible) // from main page
            {
                if(Navigation.ModalStack.Count > 0)
                {
                    Navigation.PopModalAsync();
                }
                return;
            }
        }

        /// <summary>
        /// Always returns true, so the hardware back button never leaves the page by default. With
        /// cancel visible, back runs the same confirm-and-close path as the cancel button.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (cancelImg.IsVisible)
            {
                cancel_Tapped(cancelImg, new EventArgs());
            }
            else
            {
            }

            return true;
        }

        /// <summary>
        /// Joins folders with trailing slashes, then takes the directory part: ["sd","app"] gives
        /// "sd/app/", and GetDirectoryName returns "sd/app". A null list returns an empty string.
        /// </summary>
        private string getCurrentAbsolutePath()
        {
            if (mDatapathFolders == null)
            {
                return string.Empty;
            }

            StringBuilder tDatapath = new StringBuilder();
            for (int i = 0; i < mDatapathFolders.Count; i++)
            {
                tDatapath.Append(mDatapathFolders[i]).Append("/");
            }

            return Path.GetDirectoryName(tDatapath.ToString());
        }

        public string getTerminalNumber()
        {
            if (string.IsNullOrEmpty(terminal_number.Text))
            {
                return string.Empty;
            }

            // Strips full-width parentheses, so "（12）" becomes "12".
            return terminal_number.Text.Replace("（", "").Replace("）", "");
        }
    }
}
