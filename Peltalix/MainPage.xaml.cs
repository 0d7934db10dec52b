/*
 * Hosts the app's web content in three web views: Browser shows the configured server URL,
 * BrowserPopup shows links that would open a new window, and BrowserError shows a local not-found
 * page. The navigation handlers toggle the loading message and refresh button and swap which view
 * is visible. They also record in mLastErrorBrowserIndx which view failed, so refresh and close
 * know what to reload or restore. After each successful main load, an injected script tags
 * target=_blank links with a _tb_=t query flag. The navigating handler catches that flag and sends
 * the link to the popup.
 */
using System;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace Peltalix
{
    public partial class MainPage : BaseContentPage
    {
        /// <summary>
        /// The page content cast to PopupLayout; it is null if the XAML root is not one.
        /// </summary>
        public PopupLayout mPopupLayout { get; set; }

        public IPageMain mPageMainUtil = null;
        /// <summary>
        /// The server URL last loaded into Browser; OnAppearing compares against it so Browser
        /// reloads only when the setting changed.
        /// </summary>
        public string mOldUrl = string.Empty;

        /// <summary>
        /// True between a Navigating and a Navigated event; refresh does nothing while it is set.
        /// </summary>
        public bool mRefreshing = false;

        private int mLastErrorBrowserIndx = 0; // default 0 - Browser; 1 - BrowserError, 2 - BrowserPopup;

        public MainPage()
        {
            InitializeComponent();

            App.BaseRootPage = this;
            NavigationPage.SetHasNavigationBar(this, false);

            mPageMainUtil = DependencyService.Get<IPageMain>();
            mPageMainUtil.setCaller(this);

            webview_loading.Source = DependencyService.Get<IBaseUrl>().getHtmlWebViewSource("loading.html");
            BrowserError.Source = DependencyService.Get<IBaseUrl>().getHtmlWebViewSource("notfound.html");

            mPageMainUtil.initPage();

            mPopupLayout = this.Content as PopupLayout;

            if (Browser.Source == null)
            {
                // First load from settings; mOldUrl records it, so the first OnAppearing does not
                // load the same URL again.
                Browser.Source = App.mSystemSetting.Server_URL;
                mOldUrl = App.mSystemSetting.Server_URL;
            }

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(App.BaseRootPage, true);
        }

        protected override void OnAppearing()
        {
            // If the settings page saved a different Server_URL, the mismatch here points Browser
            // at the new address when this page shows again.
            string tSvrUrl = App.mSystemSetting.Server_URL;
            if (mOldUrl != tSvrUrl)
            {
                Browser.Source = tSvrUrl;
                mOldUrl = tSvrUrl;
            }
        }

        private void webviewNavigating(object sender, WebNavigatingEventArgs e)
        {
            // Links flagged by the injected script, such as "page?_tb_=t", are cancelled in the
            // main view and opened in the popup. The match ignores case.
            if (e.Url.ToLower().Contains("_tb_=t"))
            {
                DependencyService.Get<IOnPlatformOs>().outputLog("webviewNavigating opening:" + e.Url);
                openPopupWebview(e.Url);
                e.Cancel = true;
            }
            else
            {
                // Any other navigation goes ahead, showing the loading message in place of the
                // refresh button.
                mRefreshing = true;
                loading_message.IsVisible = true;
                refreshImg.IsVisible = false;
                e.Cancel = false;
            }
        }

        private void webviewNavigated(object sender, WebNavigatedEventArgs e)
        {
            mRefreshing = false;
            loading_message.IsVisible = false;
            refreshImg.IsVisible = true;

            switch (e.Result)
            {
                case WebNavigationResult.Success:
                    BrowserError.IsVisible = false;
                    Browser.IsVisible = true;

                    mLastErrorBrowserIndx = 0;
                    // Rewrites every target=_blank link. For example, "a.html" becomes
                    // "a.html?_tb_=t" and "a.html?x=1" becomes "a.html?x=1&_tb_=t", so
                    // webviewNavigating sees the flag.
                    string tScript = @"
                    var d = document.getElementsByTagName('a'); 
                    for (var i = 0; i < d.length; i++) { 
                        if (d[i].getAttribute('target') == '_blank') { 
                            var oldHref = d[i].getAttribute('href');
                            if(oldHref.includes('?')) {
                                oldHref = (oldHref + '&_tb_=t');
                            } else {
                                oldHref = (oldHref + '?_tb_=t');
                            }
                            d[i].setAttribute('href',oldHref);
                        }
                    };";
                    Browser.Eval(tScript);
                    break;
                case WebNavigationResult.Failure:
                case WebNavigationResult.Timeout:
                    // Swaps the error page in for Browser; index 1 lets refresh reload Browser
                    // even while it is hidden.
                    BrowserError.IsVisible = true;
                    Browser.IsVisible = false;
                    mLastErrorBrowserIndx = 1;
                    break;
            }
        }

        /// <summary>
        /// Popup navigation is never cancelled; this handler only toggles the loading indicator.
        /// </summary>
        private void webviewPopupNavigating(object sender, WebNavigatingEventArgs e)
        {
            DependencyService.Get<IOnPlatformOs>().outputLog("webviewPopupNavigating opening:" + e.Url);
            mRefreshing = true;
            loading_message.IsVisible = true;
            refreshImg.IsVisible = false;
        }

        private void webviewPopupNavigated(object sender, WebNavigatedEventArgs e)
        {
            DependencyService.Get<IOnPlatformOs>().outputLog("webviewPopupNavigated opened:" + e.Url);
            mRefreshing = false;
            loading_message.IsVisible = false;
            refreshImg.IsVisible = true;

            DependencyService.Get<IOnPlatformOs>().outputLog("webviewPopupNavigated opened:" + e.Url + " result:" + e.Result.ToString());
            switch (e.Result)
            {
                case WebNavigationResult.Success:
                    BrowserError.IsVisible = false;
                    BrowserPopup.IsVisible = true;

                    mLastErrorBrowserIndx = 0;
                    break;
                case WebNavigationResult.Failure:
                case WebNavigationResult.Timeout:
                    // Index 2 marks the popup as the view that refresh reloads.
                    BrowserError.IsVisible = true;
                    BrowserPopup.IsVisible = false;
                    mLastErrorBrowserIndx = 2;
                    break;
            }
        }

        private void OnExit(object sender, EventArgs e)
        {
            IOnPlatformOs tPlatformOs = DependencyService.Get<IOnPlatformOs>();
            if (tPlatformOs != null)
            {
                tPlatformOs.closeApp();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Back first walks Browser history, then closes an open popup, and only otherwise
            // falls back to the default handling.
            if (Browser.IsVisible && Browser.CanGoBack)
            {
                Browser.GoBack();
                return true;
            }
            else if (BrowserPopup.IsVisible)
            {
                // Reuses the close button handler, so back and close restore the same view state.
                cancelImage_Clicked(closeImg, new EventArgs());
                return true;
            }

            return base.OnBackButtonPressed();
        }

        private void openPopupWebview(string pUrl)
        {
            // The main view is hidden and the settings button swapped for close only on the first
            // open; later links reuse the open popup and just change its source.
            if (true != BrowserPopup.IsVisible)
            {
                Browser.IsVisible = false;
                settingImg.IsVisible = false;
                closeImg.IsVisible = true;
                BrowserPopup.IsVisible = true;
            }
            BrowserPopup.Source = pUrl;
        }

        private async void settingImage_Clicked(object sender, EventArgs e)
        {
            // Records the current URL so that OnAppearing, after the modal closes, can tell
            // whether the server URL changed.
            mOldUrl = App.mSystemSetting.Server_URL;
            await Navigation.PushModalAsync(new SystemSettingPage {
                mParentPage = this
            });
        }

        private void refreshImage_Clicked(object sender, EventArgs e)
        {
            // Does nothing while a load is in progress. The first branch takes priority, so with
            // index 1 the hidden Browser is reloaded behind the error page.
            if(!mRefreshing)
            {
                if (Browser.IsVisible || mLastErrorBrowserIndx == 1)
                {
                    Browser.Eval("window.location.reload()");
                }
                else if (BrowserPopup.IsVisible || mLastErrorBrowserIndx == 2)
                {
                    BrowserPopup.Eval("window.location.reload()");
                }
            }
        }

        private void cancelImage_Clicked(object sender, EventArgs e)
        {
            // Closes the popup or error page and returns to Browser. If neither is showing,
            // nothing changes, including the error index.
            if(BrowserPopup.IsVisible || BrowserError.IsVisible)
            {
                closeImg.IsVisible = false;
                BrowserPopup.IsVisible = false;
                BrowserError.IsVisible = false;
                Browser.IsVisible = true;
                settingImg.IsVisible = true;

                mLastErrorBrowserIndx = 0;
            }
        }
    }
}
