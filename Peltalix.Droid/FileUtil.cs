/*
 * Static file and folder helpers, the main ones storing text encrypted with ComCryptA. Encrypted
 * reads and writes pass the plaintext through a temporary sibling file, named with a ".decrypt" or
 * ".crypt" suffix, which is deleted in a finally block whether the call succeeds or not. A null or
 * empty key leaves ComCryptA's built-in key in place. The rename, copy and delete helpers return
 * silently when the source is missing.
 */
using System;
using System.IO;
using System.Text;

namespace Peltalix
{
    public static class FileUtil
    {
        public static string ReadFile(string pFilePath, string pCryptKey)
        {
            // A missing file yields null, not an exception.
            if (!File.Exists(pFilePath))
            {
                return null;
            }
            string strFileName = pFilePath + ".decrypt";
            ComCryptA crypt = new ComCryptA();
            if (!String.IsNullOrEmpty(pCryptKey))
            {
                crypt.SharedKey = pCryptKey;
            }
            try
            {
                // The bool from DecryptFile is not checked here; if it fails before creating the
                // temporary file, File.Open throws FileNotFoundException, which is rethrown to the
                // caller.
                crypt.DecryptFile(pFilePath, strFileName);
                using (FileStream fs = File.Open(strFileName, FileMode.Open, FileAccess.Read))
                {
                    // Reads as UTF-8, matching the BOM-less UTF-8 that WriteFile encrypts.
                    using (StreamReader sr = new StreamReader(fs, new UTF8Encoding(false)))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs after the text has been read and returned, so the decrypted temporary file
                // is removed before the caller gets the result.
                if (File.Exists(strFileName))
                {
                    File.Delete(strFileName);
                }
                crypt = null;
            }
        }
        public static string ReadFile(string filePath)
        {
            return ReadFile(filePath, null);
        }

        /// <summary>
        /// Writes the text to pFilePath plus ".crypt" as BOM-less UTF-8, encrypts that into
        /// pFilePath, then deletes the temporary file; returns true whenever no exception escapes,
        /// whatever EncryptFile returned.
        /// </summary>
        public static bool WriteFile(string pFilePath, string pFileContent, string pCryptKey)
        {
            string strFileName = pFilePath + ".crypt";
            ComCryptA crypt = new ComCryptA();
            if (!String.IsNullOrEmpty(pCryptKey))
            {
                crypt.SharedKey = pCryptKey;
            }
            try
            {
                using (FileStream fs = File.Open(strFileName, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                    {
                        sw.Write(pFileContent);
                    }
                }
                crypt.EncryptFile(strFileName, pFilePath);
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (File.Exists(strFileName))
                {
                    File.Delete(strFileName);
                }
                crypt = null;
            }
            
        }
        public static bool WriteFile(string filePath, string fileContent)
        {
            return WriteFile(filePath, fileContent, null);
        }

        /// <summary>
        /// Same UTF-8 writing as WriteFile but straight to pFilePath, creating or truncating it.
        /// </summary>
        public static bool WriteFileNoCrypt(string pFilePath, string pFileContent)
        {
            try
            {
                using (FileStream fs = File.Open(pFilePath, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                    {
                        sw.Write(pFileContent);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void RenameFile(string pOldName, string pNewName)
        {
            if (!File.Exists(pOldName))
            {
                return;
            }
            // File.Move fails when the target exists, so an existing pNewName is deleted first.
            if (File.Exists(pNewName))
            {
                File.Delete(pNewName);
            }
            File.Move(pOldName, pNewName);
        }

        public static void CopyFile(string pOldName, string pNewName)
        {
            if (!File.Exists(pOldName))
            {
                return;
            }
            File.Copy(pOldName, pNewName, true);
        }

        public static bool Exists(string pFileName)
        {
            return File.Exists(pFileName);
        }

        public static void DeleteFile(string pFileName)
        {
            if (!File.Exists(pFileName))
            {
                return;
            }
            File.Delete(pFileName);
        }

        public static void RenameFolder(string pOldFolder, string pNewFolder)
        {
            if (!Directory.Exists(pOldFolder))
            {
                return;
            }
            // Directory.Move fails when the target exists, so an existing pNewFolder and
            // everything in it is deleted first.
            if (Directory.Exists(pNewFolder))
            {
                DeleteFolder(pNewFolder);
            }
            Directory.Move(pOldFolder, pNewFolder);
        }

        /// <summary>
        /// Empties the folder, deleting its files and then its subdirectories recursively; with
        /// pEmptyOnly true the folder itself stays, otherwise the now-empty folder is removed with
        /// a non-recursive Directory.Delete.
        /// </summary>
        public static void DeleteFolder(string pFolderName, bool pEmptyOnly = false)
        {
            if (!Directory.Exists(pFolderName))
            {
                return;
            }
            DirectoryInfo dir = new DirectoryInfo(pFolderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                di.Delete(true);
            }
            if (!pEmptyOnly)
            {
                Directory.Delete(pFolderName);
            }
        }

    }
}
