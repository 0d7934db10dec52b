using System.IO;
using Xamarin.Forms;

[assembly: Dependency(typeof(Peltalix.Droid.BaseUrl))]
namespace Peltalix.Droid {
    public class BaseUrl : IBaseUrl {

        /// <summary>
        /// A page of the app's assets, with the assets folder as its base.
        /// </summary>
        public HtmlWebViewSource getHtmlWebViewSource(string pFileName) {
            using (StreamReader tReader = new StreamReader(Android.App.Application.Context.Assets.Open(pFileName))) {
                return new HtmlWebViewSource {
                    Html = tReader.ReadToEnd(),
                    BaseUrl = "file:///android_asset/"
                };
            }
        }
    }
}
