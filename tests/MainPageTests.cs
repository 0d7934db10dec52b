using System.Net;
using System.Net.Sockets;
using StandIn;
using Xamarin.Forms;
using Xunit;

namespace Peltalix.Tests
{
    /// <summary>The main page on the stand-in device, against the app server replacement.</summary>
    public class MainPageTests
    {
        /// <summary>
        /// Each reload is recorded as this eval line after the view's name, so counting "Browser "
        /// plus it counts reloads of the main browser.
        /// </summary>
        private const string Reload = "eval: window.location.reload()";

        [Fact]
        public void Browser_ShowsTheErrorPageWhenTheServerFails_AndTheWebSystemWhenItAnswers()
        {
            // No server is running yet, so the load after saving fails and the error page takes
            // the browser's place.
            Screen screen = TestDevice.Start();
            screen.Do("type data_path " + TestDevice.Storage + "/data");
            screen.Do("tap saveButton");
            Assert.True(screen.Shows("BrowserError"));
            Assert.False(screen.Shows("Browser"));

            // The server is closed when this block ends, so the successful load counted below must
            // have finished before the last Do here returns.
            using (TestDevice.StartServer())
            {
                screen.Do("tap settingImg");
                screen.Do("type server_addr 127.0.0.1");
                screen.Do("type server_port " + TestDevice.Port);
                screen.Do("type data_path " + TestDevice.Storage + "/data");
                screen.Do("tap saveButton");
            }
            Assert.Equal(1, screen.Count("Browser loaded: " + TestDevice.MobileUrl + " Success"));
            Assert.StartsWith("Browser eval: var d = document.getElementsByTagName('a');", screen.Last());
            Assert.True(screen.Shows("Browser"));
            Assert.False(screen.Shows("BrowserError"));
            Assert.False(screen.Shows("loading_message"));
        }

        [Fact]
        public void TaggedLink_OpensThePopup_WhoseFailureShowsTheErrorPage()
        {
            using AppServer.Server server = TestDevice.StartServer();
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            // Without _tb_=t the link stays in the browser; with it, the popup opens and swaps the
            // settings icon for the close icon.
            screen.Do("link Browser " + TestDevice.MobileUrl + "?view=list");
            Assert.False(screen.Shows("BrowserPopup"));

            screen.Do("link Browser " + TestDevice.MobileUrl + "?view=notice&_tb_=t");
            Assert.Equal(1, screen.Count("BrowserPopup loaded: " + TestDevice.MobileUrl + "?view=notice&_tb_=t Success"));
            Assert.True(screen.Shows("BrowserPopup"));
            Assert.True(screen.Shows("closeImg"));
            Assert.False(screen.Shows("settingImg"));
            Assert.False(screen.Shows("Browser"));

            // The server answers 404 to any path other than android.php that names no file in its
            // folder, and that failure replaces the popup with the error page.
            screen.Do("link BrowserPopup " + TestDevice.ServerUrl + "/lsyt/none.php");
            Assert.True(screen.Shows("BrowserError"));
            Assert.False(screen.Shows("BrowserPopup"));
        }

        [Fact]
        public void Refresh_ReloadsTheVisibleOrFailedView_AndNothingWhileLoading()
        {
            using AppServer.Server server = TestDevice.StartServer();
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            screen.Do("tap refreshImg");
            Assert.Equal("Browser " + Reload, screen.Last());

            // Port 0 lets the system pick a free port. The listener never accepts, so the
            // connection opens but no answer comes and the browser stays loading.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            screen.Act("link Browser http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
            Assert.True(screen.Shows("loading_message"));
            // A refresh while loading is dropped, so the count stays at the one reload from the
            // first tap.
            screen.Act("tap refreshImg");
            Assert.Equal(1, screen.Count("Browser " + Reload));

            // Stopping the listener drops the waiting connection, so once the loop is idle the
            // load has failed. A refresh on the error page reloads, making two.
            silent.Stop();
            screen.Loop.WaitIdle();
            Assert.True(screen.Shows("BrowserError"));
            screen.Do("tap refreshImg");
            Assert.Equal(2, screen.Count("Browser " + Reload));
        }

        [Fact]
        public void CloseLeavesThePopupErrorPage_BackWalksTheHistory_ThenClosesThePopup_ThenTheApp()
        {
            using AppServer.Server server = TestDevice.StartServer();
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            screen.Do("link Browser " + TestDevice.MobileUrl + "?_tb_=t");
            screen.Do("link BrowserPopup " + TestDevice.ServerUrl + "/lsyt/none.php");
            screen.Do("tap closeImg");
            Assert.True(screen.Shows("Browser"));
            Assert.False(screen.Shows("BrowserError"));
            Assert.False(screen.Shows("closeImg"));

            screen.Do("link Browser " + TestDevice.MobileUrl + "?view=list");
            screen.Do("link Browser " + TestDevice.MobileUrl + "?_tb_=t");
            // The first back closes the popup. The second walks back from the list view to the
            // start URL, which is the second counted load. The third has no history left and
            // closes the app.
            screen.Do("back");
            Assert.False(screen.Shows("BrowserPopup"));
            Assert.True(screen.Shows("settingImg"));

            screen.Do("back");
            Assert.Equal(2, screen.Count("Browser loading: " + TestDevice.MobileUrl));
            Assert.False(screen.Closed);
            screen.Do("back");
            Assert.True(screen.Closed);
        }

        [Fact]
        public void ExitIcon_ClosesTheApp()
        {
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            screen.Do("tap exitImg");
            Assert.True(screen.Closed);
        }

        [Fact]
        public void SettingsFromTheMainPage_ReloadTheBrowserOnlyWhenTheUrlChanged()
        {
            using AppServer.Server server = TestDevice.StartServer();
            Screen screen = TestDevice.Start("SN1", TestDevice.Preset());
            screen.Do("tap settingImg");
            Assert.IsType<SystemSettingPage>(screen.TopPage);
            // Saving unchanged settings returns to the main page without loading the start URL
            // again.
            screen.Do("tap saveButton");
            Assert.IsType<MainPage>(screen.TopPage);
            Assert.Equal(1, screen.Count("Browser loading: " + TestDevice.MobileUrl));

            screen.Do("tap settingImg");
            screen.Do("type server_entry lsyt/mobile.php?view=list");
            screen.Do("tap saveButton");
            Assert.Equal(1, screen.Count("Browser loaded: " + TestDevice.MobileUrl + "?view=list Success"));
        }
    }
}
