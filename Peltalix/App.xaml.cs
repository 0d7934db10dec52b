/*
 * Starts the app: the constructor fills shared static device state through a platform service,
 * opens a navigation stack rooted at the startup page and applies per-platform button or keyboard
 * settings. Static members expose settings, device info and the platform service to other code.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using PlatformConfiguration = Xamarin.Forms.PlatformConfiguration;

namespace Peltalix
{
	public partial class App : Application
	{
		public const String SYS_ENC_KEY = "BX", SYS_ENC_PTN = "1";	
		public const String FILE_NAME_SYS_SETTING = "System.Setting";
		public const String APP_RELATIVE_PATH = "Peltalix/mobile";
		public const String FOLDER_NAME_SETTING = "Setting",
							FOLDER_NAME_ERROR = "Error";

        public static bool mRefreshMailList = false;
	    public static SystemSetting mSystemSetting { get; set; } = null;
        public static DeviceInfo mDeviceInfo { get; set; } = null;
        public static ContentPage BaseRootPage { get; set; }
        public static IOnPlatformOs mDeviceUtil { get; set; } = DependencyService.Get<IOnPlatformOs>();

        public App()
		{
			// Runs first so the XAML resources, including buttonBorderColor, exist before the iOS
			// style reads them.
			InitializeComponent();
            // Assigned before the platform call, so mDeviceInfo is non-null when getDeviceInfo
            // runs.
            mDeviceInfo = new DeviceInfo();
            mDeviceUtil = DependencyService.Get<IOnPlatformOs>();
            mDeviceUtil.getDeviceInfo();
			MainPage = new NavigationPage(new AppStartupPage());

			// Any platform other than iOS takes the else branch.
			if (Device.RuntimePlatform == "iOS")
			{
				Style btnBorderStyle = new Style(typeof(Button));
				btnBorderStyle.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 2 });
				// The resource indexer throws if buttonBorderColor is not defined.
				btnBorderStyle.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Application.Current.Resources["buttonBorderColor"] });
				// Added without a key, so it acts as an implicit style for every Button.
				Application.Current.Resources.Add(btnBorderStyle);
			} else {
				// Resize shrinks the window when the soft keyboard opens.
				PlatformConfiguration.AndroidSpecific.Application.SetWindowSoftInputModeAdjust(this, PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);
			}
		}

		protected override void OnStart()
		{
            // Handle when your app starts
            Microsoft.AppCenter.AppCenter.Start("android={ANDROID_APP_SECRET};" +
                                                    "ios={IOS_APP_SECRET}",
                typeof(Microsoft.AppCenter.Analytics.Analytics), 
                typeof(Microsoft.AppCenter.Crashes.Crashes));
		}

		protected override void OnResume()
		{
            // Handle when your app resumes
        }

        public class DeviceInfo
        {
            public String PhoneNumber { get; set; }
            public String SerialNo { get; set; }
            public String AppVersion { get; set; }
            public String ModelName { get; set; }
            public String DocRoot { get; set; }
            public String SystemPath { get; set; }
        }

        /// <summary>
        /// Task.Delay throws for negative values other than -1.
        /// </summary>
        public static async Task Sleep(int ms)
        {
            await Task.Delay(ms);
        }
    }

}
