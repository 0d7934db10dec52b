/*
 * Extracts zip archives and builds new ones from a list of files with SharpZipLib. The constructor
 * hands a new DefaultFileSystem to VFS.SetCurrent before any zip work is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Security;

namespace Peltalix
{
    public class ZipUtil
    {
        public ZipUtil()
        {
            ICSharpCode.SharpZipLib.VFS.SetCurrent(
                    new DefaultFileSystem());
        }
        public void UnzipFile(string pScZipFile, string pDstFolder)
        {
            if (!File.Exists(pScZipFile))
            {
                return;
            }
            FastZip fzip = new FastZip();
            // A missing archive returns silently; ExtractZip is called with no file filter.
            fzip.ExtractZip(pScZipFile, pDstFolder, null);
        }

        public void ZipFiles(string pZipFile, List<string> pFiles)
        {
            using (ZipOutputStream s = new ZipOutputStream(File.Create(pZipFile)))
            {
                s.SetLevel(9); // 0-9 9 == best compress
                byte[] buffer = new byte[4096];
                foreach (string file in pFiles)
                {
                    // Only the file name is stored, so folders are flattened: "logs/a.txt" is
                    // stored as "a.txt".
                    ZipEntry entry = new ZipEntry(Path.GetFileName(file));
                    entry.DateTime = DateTime.Now;
                    s.PutNextEntry(entry);
                    using (FileStream fs = File.OpenRead(file))
                    {
                        int sourceBytes;
                        do
                        {
                            // Copies in 4096-byte chunks; the final pass writes zero bytes and
                            // ends the loop.
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            s.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                }
                // Finish writes the archive's central directory; File.Create has already truncated
                // any existing pZipFile.
                s.Finish();
                s.Close();
            }
        }
    }
}
