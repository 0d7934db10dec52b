/*
 * Shows a startup screen while a platform service initializes the app, then replaces the
 * application's main page with a navigation page over MainPage. The page registers itself with
 * that service through setCaller, so the service can report status back through setMessageText and
 * setProgress while initApp runs. Initialization starts each time the page appears, and the root
 * page changes only when initApp returns true.
 */
using System;
using Xamarin.Forms;
using XLabs.Forms.Controls;
using System.Threading.Tasks;

namespace Peltalix
{
    public partial class AppStartupPage : BaseContentPage
    {
        /// <summary>
        /// Resolved from DependencyService in the constructor; setCaller runs there, before
        /// OnAppearing can start initApp.
        /// </summary>
        public IPageAppStart mPageAppStartUtil = null;

        public AppStartupPage()
        {
            InitializeComponent();

            App.BaseRootPage = this;
            NavigationPage.SetHasNavigationBar(this, false);

            msgLable.Text = AppResources.MsgAppStartupInit;

            mPageAppStartUtil = DependencyService.Get<IPageAppStart>();
            mPageAppStartUtil.setCaller(this);

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(App.BaseRootPage, true);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            initSystem();
        }

        private async void initSystem()
        {
            // On false the startup page stays in place, still showing its last message.
            bool initResult = await mPageAppStartUtil.initApp();
            if (initResult)
            {
                Application.Current.MainPage = new NavigationPage(new MainPage());
            }
        }

        public async Task<bool> setMessageText(string msg)
        {
            msgLable.Text = msg;
            // A short await gives the label update a chance to render before the caller continues.
            await App.Sleep(10);
            return true;
        }

        public async Task<bool> setProgress(Double pProgress)
        {
            // Animates over 200 ms; pProgress goes straight to ProgressTo, whose scale is 0 to 1.
            await iniProgress.ProgressTo(pProgress, 200, Easing.Linear);
            return true;
        }
    }
}
