/*
 * Adds a typed GetValue that casts the stored property value to T; an incompatible T makes the
 * cast throw.
 */
using Xamarin.Forms;

namespace Peltalix
{
    public static class BindableObjectExtensions
    {
        public static T GetValue<T>(this BindableObject bindableObject, BindableProperty property)
        {
            return (T)bindableObject.GetValue(property);
        }
    }
}
