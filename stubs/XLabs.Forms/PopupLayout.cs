// Stand-in for XLabs.Forms' PopupLayout (XLabs.Forms is not served by any registry).
// The app only uses it as the content holder of its pages, so it is a plain ContentView.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class PopupLayout : ContentView
    {
    }
}
