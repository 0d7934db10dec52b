// The resource ids of the app, as Xamarin's build generates them from Resources/ (only those the code uses).
namespace Peltalix.Droid {
    public partial class Resource {
        public partial class Drawable {
            public const int MC4_Mainicon = 2130837504;
        }
    }
}
