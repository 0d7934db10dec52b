/*
 * Common base class for the app's pages; it adds nothing beyond ContentPage.
 */
using Xamarin.Forms;

namespace Peltalix
{
    public class BaseContentPage : ContentPage
    {
        public BaseContentPage() : base()
        {
        }
    }
}
