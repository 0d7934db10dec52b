/*
 * Tests the app's helpers one by one on files in a temporary folder: FileUtil's encrypted and
 * plain file I/O and file moves, ComCryptA's string and in-place file encryption, ComputeHash
 * digests, ZipUtil, SerializerHelper's XML round trips, the event extensions, typed GetValue and
 * App.Sleep. xUnit builds a new instance for each test, so every test works in its own folder
 * through mFolder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Xamarin.Forms;
using Xunit;

namespace Peltalix.Tests
{
    /// <summary>Encrypted files, hashes, zip, XML and the helpers.</summary>
    public class UtilityTests
    {
        /// <summary>
        /// Created when the instance is built, so each test's files start in an empty folder.
        /// </summary>
        private readonly string mFolder = Directory.CreateTempSubdirectory("peltalix-util").FullName;

        private string PathOf(string name) => Path.Combine(mFolder, name);

        [Fact]
        public void FileUtil_WritesEncryptedFiles_ThatReadBackOnlyWithTheirKey()
        {
            // 13 characters repeated 400 times give 5,200 characters that mix Chinese and ASCII
            // text.
            string text = string.Concat(Enumerable.Repeat("系统设置 setting ", 400));
            FileUtil.WriteFile(PathOf("a"), text);
            FileUtil.WriteFile(PathOf("b"), text, "OTHER-KEY");
            FileUtil.WriteFileNoCrypt(PathOf("c"), text);

            Assert.NotEqual(text, File.ReadAllText(PathOf("a")));
            Assert.Equal(text, FileUtil.ReadFile(PathOf("a")));
            Assert.Equal(text, FileUtil.ReadFile(PathOf("b"), "OTHER-KEY"));
            // A file written with another key, read with the default key, does not give the text
            // back.
            Assert.NotEqual(text, FileUtil.ReadFile(PathOf("b")));
            Assert.Equal(text, File.ReadAllText(PathOf("c")));
            // A missing file reads as null rather than throwing.
            Assert.Null(FileUtil.ReadFile(PathOf("missing")));
            // Only the three written files remain, so the writers leave no extra files behind.
            Assert.Equal(new[] { "a", "b", "c" }, Directory.GetFiles(mFolder).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void FileUtil_RenamesCopiesAndDeletesFilesAndFolders()
        {
            File.WriteAllText(PathOf("a"), "a");
            File.WriteAllText(PathOf("b"), "b");
            // Renaming onto an existing file replaces it, so b then holds a's text.
            FileUtil.RenameFile(PathOf("a"), PathOf("b"));
            Assert.Equal("a", File.ReadAllText(PathOf("b")));
            FileUtil.CopyFile(PathOf("b"), PathOf("c"));
            FileUtil.DeleteFile(PathOf("b"));
            Assert.False(FileUtil.Exists(PathOf("b")));
            Assert.True(FileUtil.Exists(PathOf("c")));

            Directory.CreateDirectory(PathOf("d/sub"));
            Directory.CreateDirectory(PathOf("e"));
            File.WriteAllText(PathOf("d/f"), "f");
            // Renaming onto the existing folder e moves d's contents into it.
            FileUtil.RenameFolder(PathOf("d"), PathOf("e"));
            Assert.True(File.Exists(PathOf("e/f")));
            // With true only the contents go and the folder stays. Without it, the folder itself
            // is removed.
            FileUtil.DeleteFolder(PathOf("e"), true);
            Assert.Empty(Directory.GetFileSystemEntries(PathOf("e")));
            FileUtil.DeleteFolder(PathOf("e"));
            Assert.False(Directory.Exists(PathOf("e")));
        }

        [Fact]
        public void ComCryptA_EncryptsAndDecryptsStrings_AndFilesInPlace()
        {
            ComCryptA crypt = new ComCryptA();
            string encrypted = null, decrypted = null;
            Assert.True(crypt.EncryptString("终端 terminal", ref encrypted));
            Assert.True(crypt.DecryptString(encrypted, ref decrypted));
            Assert.Equal("终端 terminal", decrypted);
            Assert.False(new ComCryptA("OTHER").DecryptString(encrypted, ref decrypted) && decrypted == "终端 terminal");
            // An empty string is not encrypted: the call fails and sets the output to null.
            Assert.False(crypt.EncryptString("", ref encrypted));
            Assert.Null(encrypted);

            File.WriteAllText(PathOf("a"), "plain text of a file");
            // EncryptFile overwrites the file in place, while DecryptFile writes the plain text to
            // a second path.
            Assert.True(crypt.EncryptFile(PathOf("a")));
            Assert.NotEqual("plain text of a file", File.ReadAllText(PathOf("a")));
            Assert.True(crypt.DecryptFile(PathOf("a"), PathOf("b")));
            Assert.Equal("plain text of a file", File.ReadAllText(PathOf("b")));
            Assert.False(crypt.EncryptFile(PathOf("missing")));
            // With a null key, encryption fails, b keeps its plain text and no b.copy file is
            // made.
            Assert.False(new ComCryptA(null).EncryptFile(PathOf("b")));
            Assert.Equal("plain text of a file", File.ReadAllText(PathOf("b")));
            Assert.False(File.Exists(PathOf("b") + ".copy"));
            // A leftover b.copy does not stop the next in-place encryption of b.
            File.WriteAllText(PathOf("b.copy"), "left over");
            Assert.True(crypt.EncryptFile(PathOf("b")));
            Assert.True(crypt.DecryptFile(PathOf("b"), PathOf("c")));
            Assert.Equal("plain text of a file", File.ReadAllText(PathOf("c")));
        }

        [Fact]
        public void ComputeHash_GivesMd5AndSha1OfStringsAndFiles_AndComparesThem()
        {
            ComputeHash hash = new ComputeHash();
            File.WriteAllText(PathOf("abc"), "abc");
            const string md5 = "900150983cd24fb0d6963f7d28e17f72", sha1 = "a9993e364706816aba3e25717850c26c9cd0d89d";

            Assert.Equal(md5, hash.ComputeStringHash(ComputeHash.HASH_TYPE_MD5, "abc"));
            Assert.Equal(sha1, hash.ComputeStringHash(ComputeHash.HASH_TYPE_SHA1, "abc"));
            Assert.Equal(md5, hash.ComputeFileHash(ComputeHash.HASH_TYPE_MD5, PathOf("abc")));
            Assert.Equal(sha1, hash.ComputeFileHash(ComputeHash.HASH_TYPE_SHA1, PathOf("abc")));
            Assert.True(hash.CompareFileHash(ComputeHash.HASH_TYPE_SHA1, sha1, PathOf("abc")));
            // A SHA-1 digest does not match the MD5 digest of the same file.
            Assert.False(hash.CompareFileHash(ComputeHash.HASH_TYPE_MD5, sha1, PathOf("abc")));
            Assert.True(hash.CompareStringHash(ComputeHash.HASH_TYPE_MD5, md5, "abc"));
            Assert.False(hash.CompareStringHash(ComputeHash.HASH_TYPE_SHA1, sha1, "abd"));
            // The unknown hash type 9 gives an empty string, and comparing with it fails even
            // against an empty expected value.
            Assert.Equal("", hash.ComputeStringHash(9, "abc"));
            Assert.False(hash.CompareStringHash(9, "", "abc"));
        }

        [Fact]
        public void ZipUtil_ZipsFilesByName_AndUnzipsThem()
        {
            Directory.CreateDirectory(PathOf("sub"));
            File.WriteAllText(PathOf("a.log"), "first");
            File.WriteAllText(PathOf("sub/b.log"), "second");
            ZipUtil zip = new ZipUtil();

            // Files from different folders are stored by their bare names, without any path.
            zip.ZipFiles(PathOf("logs.zip"), new List<string> { PathOf("a.log"), PathOf("sub/b.log") });
            using (ZipFile archive = new ZipFile(PathOf("logs.zip")))
            {
                Assert.Equal(new[] { "a.log", "b.log" }, archive.Cast<ZipEntry>().Select(e => e.Name));
            }
            zip.UnzipFile(PathOf("logs.zip"), PathOf("out"));
            Assert.Equal("second", File.ReadAllText(PathOf("out/b.log")));
            // A missing archive is passed over, and no output folder is created.
            zip.UnzipFile(PathOf("missing.zip"), PathOf("none"));
            Assert.False(Directory.Exists(PathOf("none")));
        }

        [Fact]
        public void SerializerHelper_TurnsSettingsIntoXmlAndBack_AsStringsAndFiles()
        {
            // Server_port is empty, so the derived Server_URL has no port part.
            SystemSetting setting = new SystemSetting { Server_addr = "127.0.0.1", Server_port = "", Server_entry = "lsyt/mobile.php" };
            string xml = SerializerHelper<SystemSetting>.ObjectToXml(setting);
            Assert.Contains("<Server_addr>127.0.0.1</Server_addr>", xml);
            // Server_URL is derived from the other fields and is not written to the XML.
            Assert.DoesNotContain("Server_URL", xml);
            Assert.Equal("http://127.0.0.1/lsyt/mobile.php", SerializerHelper<SystemSetting>.XmlToObject(xml).Server_URL);

            Assert.True(SerializerHelper<SystemSetting>.ObjectToXmlFile(setting, PathOf("s.xml")));
            Assert.Equal("lsyt/mobile.php", SerializerHelper<SystemSetting>.XmlFileToObject(PathOf("s.xml")).Server_entry);
            // XML that carries a DTD is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => SerializerHelper<SystemSetting>.XmlToObject("<!DOCTYPE x [<!ENTITY e \"v\">]><SystemSetting />"));
        }

        [Fact]
        public void EventExtensions_CallTheSubscribers_AndTryInvokeTellsWhenThereAreNone()
        {
            EventHandler<EventArgs<int>> handler = null;
            // An int argument selects the extension Invoke, which wraps the value in
            // EventArgs<int>. On a null handler it returns without calling anything.
            handler.Invoke(this, 1);
            int received = 0;
            handler += (sender, e) => received = e.Value;
            handler.Invoke(this, 5);
            Assert.Equal(5, received);

            EventHandler<EventArgs> none = null;
            // TryInvoke returns false when there are no subscribers and true once it has called
            // them.
            Assert.False(none.TryInvoke(this, EventArgs.Empty));
            Assert.True(new EventHandler<EventArgs>((sender, e) => { }).TryInvoke(this, EventArgs.Empty));
        }

        [Fact]
        public async Task GetValue_IsTyped_AndSleepWaitsWithoutBlocking()
        {
            // The app is started first, so App is set up before Label and App.Sleep are used.
            TestDevice.Start();
            Label label = new Label { Text = "text" };
            Assert.Equal("text", label.GetValue<string>(Label.TextProperty));
            // GetValue<T> casts the stored value, so asking for a string property as int throws
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => label.GetValue<int>(Label.TextProperty));

            Stopwatch watch = Stopwatch.StartNew();
            await App.Sleep(50);
            // The 45 ms bound leaves 5 ms of timer slack under the requested 50.
            Assert.True(watch.ElapsedMilliseconds >= 45);
            // A delay of -2 ms is rejected with ArgumentOutOfRangeException.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => App.Sleep(-2));
        }
    }
}
