using System.Threading.Tasks;
using Xamarin.Forms;

namespace Peltalix
{
    /// <summary>
    /// Device services of the platform.
    /// </summary>
    public interface IOnPlatformOs
    {
        /// <summary>
        /// Fills App.mDeviceInfo.
        /// </summary>
        void getDeviceInfo();

        void outputLog(string pMessage);

        void closeApp();
    }

    public interface IPageAppStart
    {
        void setCaller(ContentPage pCallerPage);

        Task<bool> initApp();
    }

    public interface IPageMain
    {
        void setCaller(ContentPage pCallerPage);

        void initPage();
    }

    public interface IPageSystemSetting
    {
        void setCaller(ContentPage pCallerPage);

        void initSystemSetting();

        bool checkDatapath(string pFolder);

        void saveSetting();
    }

    /// <summary>
    /// Pages bundled with the app, as web view sources.
    /// </summary>
    public interface IBaseUrl
    {
        HtmlWebViewSource getHtmlWebViewSource(string pFileName);
    }
}
