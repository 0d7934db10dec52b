using Xamarin.Forms;
using XLabs.Forms.Controls;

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
