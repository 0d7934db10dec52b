// Stand-in for SharpZipLib.Portable's file-system hook (not served by any registry). The served
// SharpZipLib does its zip work through System.IO, so the hook only keeps the file system it is given.
namespace ICSharpCode.SharpZipLib
{
    public interface IVirtualFileSystem
    {
    }

    public static class VFS
    {
        public static IVirtualFileSystem Current { get; private set; }

        public static void SetCurrent(IVirtualFileSystem fileSystem)
        {
            Current = fileSystem;
        }
    }
}
