using ICSharpCode.SharpZipLib;

namespace Peltalix {
    /// <summary>
    /// The file system that ZipUtil hands to SharpZipLib: the device's own, through System.IO.
    /// </summary>
    public class DefaultFileSystem : IVirtualFileSystem {
    }
}
