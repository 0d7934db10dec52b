/*
 * Xamarin.Forms dependency for IPageMain that keeps the page passed to setCaller; initPage only
 * casts it to MainPage.
 */
using Xamarin.Forms;
using XLabs.Forms.Controls;

[assembly: Dependency(typeof(Peltalix.PageMain))]
namespace Peltalix {
    public class PageMain : IPageMain {

        public ContentPage mCallerPage {
            get;
            set;
        }

        public void setCaller(ContentPage callerpage) {
            mCallerPage = callerpage;
        }

        public void initPage() {
            MainPage mp = (MainPage)mCallerPage;
        }
    }

}
