/*
 * Encrypts and decrypts strings and files with Rijndael at a 128-bit key size, deriving key
 * material from the SharedKey text, which is the only state the public methods share. The string
 * methods and the two-path file methods each build a fresh RijndaelManaged and turn the UTF-8
 * bytes of SharedKey into both the Key and the IV through ResizeBytesArray. Each then wraps a
 * CryptoStream around a memory or file stream. Strings travel as Base64 text, while files are read
 * whole into memory for encryption. The single-path EncryptFile works in place through a temporary
 * copy beside the source. Failures are logged and mostly reported by returning false rather than
 * by throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;

namespace Peltalix
{
    /// <summary>
    /// Holds no streams or ciphers between calls, so one instance can serve many calls as long as
    /// SharedKey is the same when encrypting and when decrypting.
    /// </summary>
    public class ComCryptA : IDisposable
    {
        // Default Shared Key
        private const string CLASS_KEY = "ComCryptA";
        /// <summary>
        /// Key text used by the parameterless constructor; it passes through the same UTF-8 and
        /// ResizeBytesArray steps as any other key, so data encrypted with it decrypts only with
        /// it.
        /// </summary>
        private const string ENCRYPT_DECRYPT_SHARED_KEY = "SHARED_KEY_PLACEHOLDER";

        private string _SharedKey = null;
        /// <summary>
        /// Read afresh by every encrypt and decrypt call, so assigning a new value between calls
        /// changes the Key and IV of the next call; a null value makes Encoding.UTF8.GetBytes
        /// throw, and the calling method then returns false.
        /// </summary>
        public string SharedKey
        {
            get { return _SharedKey; }
            set { _SharedKey = value; }
        }

        //===============================================================//
        //                            构造函数                           //
        //===============================================================//
        public ComCryptA()
        {
            // Falls back to the built-in key, so callers such as FileUtil can create an instance
            // and override SharedKey only when they have a key of their own.
            SharedKey = ComCryptA.ENCRYPT_DECRYPT_SHARED_KEY;
        }

        // 
        // Parameters:
        //   pCryptKey:only for Crypt
        //
        public ComCryptA(string pCryptKey)
        {
            // Stores the key as given; null is accepted here but makes every later encrypt or
            // decrypt call return false.
            SharedKey = pCryptKey;
        }

        //===============================================================//
        //                             内部函数                          //
        //===============================================================//

        //--------------------------------------------------------
        //
        // Resize to the special array size
        // A shorter input is copied, zero padded
        // Bytes beyond the array size are XORed into the result
        //
        //---------------------------------------------------
        private byte[] ResizeBytesArray(byte[] pBytesIn, int pArraySize)
        {
            // Fits the key bytes to the cipher's Key or IV length, which is 16 bytes for both in
            // this class, and returns null when anything throws, for instance on a null input;
            // assigning that null to Key or IV then throws in the caller, which returns false.
            byte[] bRet = null;
            try
            {
                // The zero fill matters for short keys: a 10-byte key becomes those 10 bytes
                // followed by 6 zero bytes in a 16-byte result.
                bRet = new byte[pArraySize]; // auto init Zero

                // An input exactly pArraySize long is copied unchanged; only longer inputs take
                // the XOR branch.
                if (pBytesIn.Length <= pArraySize)//copy bytes inArray to RetArray
                {
                    for (int i = 0; i <= pBytesIn.Length - 1; i++)
                    {
                        bRet[i] = pBytesIn[i];
                    }
                }
                else // XOR the bytes beyond the array size
                {
                    int iBytesIndex = 0;

                    // The write index wraps back to 0 after pArraySize positions, so inputs more
                    // than twice pArraySize long XOR several bytes into the same position.
                    for (int i = pArraySize; i <= pBytesIn.Length - 1; i++)
                    {
                        //XOR
                        bRet[iBytesIndex] = (byte)(bRet[iBytesIndex] ^ pBytesIn[i]);

                        iBytesIndex++;
                        if (iBytesIndex >= bRet.Length)
                        {
                            iBytesIndex = 0;
                        }
                    }
                }
                return bRet;
            }
            catch (Exception ex)
            {
                Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                bRet = null;
                return bRet;
            }

        }//--end ResizeBytesArray()


        //===============================================================//
        //                               公开函数                        //
        //===============================================================//

        //=================================================
        // 对字符串采用symmetric key encryption算法加密
        //=================================================
        public bool EncryptString(string pSrcString, ref string pDstString)
        {
            // Returns true with the Base64 ciphertext in pDstString, or false with pDstString set
            // to null; no exception leaves this method, since every failure lands in one of the
            // nested catch blocks.
            byte[] inputbyteArray = null;
            byte[] keyBytes = null;

            RijndaelManaged rijndaelCipher = null;

            ICryptoTransform transform = null;
            MemoryStream memStream = null;
            CryptoStream encStream = null;
            byte[] bOutput = null;
            try
            {
                // Null or empty input is reported as failure rather than encrypted, and
                // DecryptString rejects empty text the same way.
                if (String.IsNullOrEmpty(pSrcString))
                {
                    pDstString = null;
                    return false;
                }
                rijndaelCipher = new RijndaelManaged();
                // KeySize must be set before Key.Length is read below; RijndaelManaged starts at
                // 256 bits, which would make the key 32 bytes instead of 16.
                rijndaelCipher.KeySize = 128;

                inputbyteArray = System.Text.Encoding.UTF8.GetBytes(pSrcString);
                keyBytes = System.Text.Encoding.UTF8.GetBytes(this.SharedKey);
                rijndaelCipher.Key = ResizeBytesArray(keyBytes, rijndaelCipher.Key.Length);
                // The block size stays at its 128-bit default, so Key and IV are both 16 bytes
                // built from the same key bytes and hold identical values; every decrypt method
                // repeats these steps to rebuild them.
                rijndaelCipher.IV = ResizeBytesArray(keyBytes, rijndaelCipher.IV.Length);

                // Write the encrypted entity to the memory stream.
                memStream = new MemoryStream();
                try
                {
                    transform = rijndaelCipher.CreateEncryptor();
                    encStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write);
                    try
                    {
                        encStream.Write(inputbyteArray, 0, inputbyteArray.Length);
                        // FlushFinalBlock writes the PKCS7-padded last block, without which
                        // decryption fails; the output grows to the next multiple of 16, or by a
                        // full block when already a multiple, so 20 bytes give 32 and 16 bytes
                        // give 32.
                        encStream.FlushFinalBlock();
                        bOutput = memStream.ToArray();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                        Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                        pDstString = null;
                        return false;
                    }
                    finally
                    {
                        // Closing the CryptoStream also closes memStream, so the later
                        // memStream.Close only repeats it.
                        encStream.Close();
                        encStream = null;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                    Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                    pDstString = null;
                    return false;
                }
                finally
                {
                    memStream.Close();
                    memStream = null;
                }

                // return the Base 64 encrypted result from the memory stream 
                pDstString = Convert.ToBase64String(bOutput);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                pDstString = null;
                return false;
            }
            finally
            {
                rijndaelCipher = null;
            }
        }//--end EncryptString()


        //=================================================
        // 将文件进行SharedKey加密为另外一个文件;
        //=================================================
        public bool EncryptFile(string pSrcFilePath, string pDstFilePath)
        {
            // Reads the whole source into memory, then writes its encryption to pDstFilePath,
            // creating or truncating it; returns false for an empty path, a missing source or any
            // caught failure.
            FileStream srcFileStream = null;
            byte[] bytearrayinput = null;
            byte[] keyBytes = null;

            RijndaelManaged rijndaelCipher = null;

            ICryptoTransform transform = null;
            CryptoStream encStream = null;
            FileStream fsDst = null;
            try
            {
                if (String.IsNullOrEmpty(pSrcFilePath) || String.IsNullOrEmpty(pDstFilePath))
                {
                    return false;
                }
                if (File.Exists(pSrcFilePath))
                {
                    srcFileStream = new FileStream(pSrcFilePath, FileMode.Open, FileAccess.Read);
                    try
                    {
                        // The buffer is sized to the whole file; an empty file still encrypts to
                        // one 16-byte padding block.
                        bytearrayinput = new byte[srcFileStream.Length];
                        srcFileStream.Read(bytearrayinput, 0, bytearrayinput.Length);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                        Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                        return false;
                    }
                    finally
                    {
                        srcFileStream.Close();
                        srcFileStream = null;
                    }
                }
                else
                {
                    return false;
                }

                rijndaelCipher = new RijndaelManaged();
                rijndaelCipher.KeySize = 128;

                keyBytes = System.Text.Encoding.UTF8.GetBytes(this.SharedKey);
                rijndaelCipher.Key = ResizeBytesArray(keyBytes, rijndaelCipher.Key.Length);
                rijndaelCipher.IV = ResizeBytesArray(keyBytes, rijndaelCipher.IV.Length);

                // Write the encrypted entity to the destination file.
                fsDst = new FileStream(pDstFilePath, FileMode.Create, FileAccess.Write);
                // The destination has already been truncated, so a failure from here on can leave
                // it empty or partly written, which the in-place overload undoes from its copy.
                try
                {
                    // Create a CryptoStream over the destination file with the Rijndael key.  
                    transform = rijndaelCipher.CreateEncryptor();
                    encStream = new CryptoStream(fsDst, transform, CryptoStreamMode.Write);
                    try
                    {
                        encStream.Write(bytearrayinput, 0, bytearrayinput.Length);
                        // Flush does not emit the padded final block; that happens when
                        // encStream.Close runs in the finally below, which must stay ahead of
                        // fsDst.Close so the last block reaches the file.
                        encStream.Flush();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                        Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                        return false;
                    }
                    finally
                    {
                        encStream.Close();
                        encStream = null;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                    Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                    return false;
                }
                finally
                {
                    fsDst.Close();
                    fsDst = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                return false;
            }
            finally
            {
                rijndaelCipher = null;
                bytearrayinput = null;
            }

        }//--end EncryptFile(string pSrcFilePath, string pDstFilePath)

        //=================================================
        // 将文件进行SharedKey加密并覆盖原文件;
        //=================================================
        public bool EncryptFile(string pSrcFilePath)
        {
            // Encrypts in place: the plaintext is copied to a sibling named pSrcFilePath plus
            // ".copy", that copy is encrypted back over the original, and on failure the copy is
            // restored before being deleted.
            if (String.IsNullOrEmpty(pSrcFilePath) || !File.Exists(pSrcFilePath))
            {
                return false;
            }

            string strCopy = pSrcFilePath + ".copy";
            bool bRet = false;

            try
            {
                // Overwrites any existing file with the copy's name rather than failing on it.
                File.Copy(pSrcFilePath, strCopy, true);

                bRet = EncryptFile(strCopy, pSrcFilePath);

                return bRet;
            }
            catch (Exception ex)
            {
                Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                return false;
            }
            finally
            {
                if (File.Exists(strCopy))
                {
                    // bRet stays false when File.Copy or EncryptFile throws or when EncryptFile
                    // returns false, and in each case the original bytes are copied back over the
                    // partly written file.
                    if (!bRet)
                    {
                        File.Copy(strCopy, pSrcFilePath, true);
                    }
                    // The copy is removed on success and failure alike; an exception thrown in
                    // this finally escapes the method.
                    File.Delete(strCopy);
                }
            }
        }

        //===============================================================//
        //===============================================================//
        //                       解密 Parts                              //
        //===============================================================//
        //===============================================================//

        //=================================================
        // 将采用symmetric key encryption算法加密的字符串解密
        //=================================================
        public bool DecryptString(string pSrcString, ref string pDstString)
        {
            // Reverses EncryptString: Base64 text to bytes, then Rijndael with the same key
            // derivation, then UTF-8 text; returns true with the plaintext, or false with
            // pDstString null.
            MemoryStream memStream = null;
            CryptoStream decStream = null;

            byte[] keyBytes = null;

            RijndaelManaged rijndaelCipher = null;

            ICryptoTransform transform = null;
            StreamReader srdStm = null;
            try
            {
                if (String.IsNullOrEmpty(pSrcString))
                {
                    pDstString = null;
                    return false;
                }
                rijndaelCipher = new RijndaelManaged();
                rijndaelCipher.KeySize = 128;

                // Convert from Base64 to binary
                byte[] encryptedData = System.Convert.FromBase64String(pSrcString);

                // Text that is not valid Base64 has already thrown a FormatException in the decode
                // above, which the outermost catch turns into false.
                keyBytes = System.Text.Encoding.UTF8.GetBytes(this.SharedKey);
                rijndaelCipher.Key = ResizeBytesArray(keyBytes, rijndaelCipher.Key.Length);
                rijndaelCipher.IV = ResizeBytesArray(keyBytes, rijndaelCipher.IV.Length);

                // Create a decrytor from the encryption key info.
                memStream = new MemoryStream(encryptedData);
                try
                {
                    // With a wrong SharedKey or altered data the padding check usually fails while
                    // reading, raising a CryptographicException that the catches turn into false.
                    transform = rijndaelCipher.CreateDecryptor();

                    decStream = new CryptoStream(memStream, transform, CryptoStreamMode.Read);
                    try
                    {
                        // Closing the StreamReader closes decStream and memStream as well, so the
                        // Close calls in the outer finally blocks only repeat it.
                        srdStm = new StreamReader(decStream, Encoding.UTF8);
                        try
                        {
                            pDstString = srdStm.ReadToEnd();// Read the decrypted result
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                            Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                            pDstString = null;
                            return false;
                        }
                        finally
                        {
                            srdStm.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                        Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                        pDstString = null;
                        return false;
                    }
                    finally
                    {
                        decStream.Close();
                        decStream = null;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                    Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                    pDstString = null;
                    return false;
                }
                finally
                {
                    memStream.Close();
                    memStream = null;
                    rijndaelCipher = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                pDstString = null;
                return false;
            }

        }//--end DecryptString()

        //=================================================
        // 将SharedKey加密的文件解密为另外一个文件
        //
        //=================================================
        public bool DecryptFile(string pSrcFilePath, string pDstFilePath)
        {
            // Decrypts pSrcFilePath into pDstFilePath and returns false on an empty path or any
            // failure; a missing source throws from the FileStream constructor and reaches the
            // outermost catch, which logs the full exception to the console only.
            FileStream fsSrc = null;
            CryptoStream decStream = null;
            byte[] bytearrayinput = null;
            int iReadLen = 0;

            byte[] keyBytes = null;

            RijndaelManaged rijndaelCipher = null;

            ICryptoTransform transform = null;
            FileStream fsDst = null;
            try
            {
                if (String.IsNullOrEmpty(pSrcFilePath) || String.IsNullOrEmpty(pDstFilePath))
                {
                    return false;
                }
                rijndaelCipher = new RijndaelManaged();
                rijndaelCipher.KeySize = 128;

                keyBytes = System.Text.Encoding.UTF8.GetBytes(this.SharedKey);
                rijndaelCipher.Key = ResizeBytesArray(keyBytes, rijndaelCipher.Key.Length);
                rijndaelCipher.IV = ResizeBytesArray(keyBytes, rijndaelCipher.IV.Length);

                fsSrc = new FileStream(pSrcFilePath, FileMode.Open, FileAccess.Read);
                try
                {
                    transform = rijndaelCipher.CreateDecryptor();
                    decStream = new CryptoStream(fsSrc, transform, CryptoStreamMode.Read);
                    try
                    {
                        // Write the decrypted entity to the destination file.
                        fsDst = new FileStream(pDstFilePath, FileMode.Create, FileAccess.Write);
                        // The destination exists from this point, so a decryption failure below
                        // leaves it empty or partial.
                        try
                        {
                            // The ciphertext length bounds the buffer because padding only adds
                            // bytes, so the plaintext always fits.
                            bytearrayinput = new byte[fsSrc.Length];
                            // ReadAtLeast with throwOnEndOfStream false keeps reading until the
                            // buffer is full or the stream ends and returns the count, which is
                            // the plaintext length: a 32-byte file encrypted from 20 bytes gives a
                            // 32-byte buffer and iReadLen 20.
                            iReadLen = decStream.ReadAtLeast(bytearrayinput, bytearrayinput.Length, false);
                            // Only iReadLen bytes are written, so the unused tail of the buffer
                            // never reaches the file.
                            fsDst.Write(bytearrayinput, 0, iReadLen);
                            fsDst.Flush();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                            Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                            return false;
                        }
                        finally
                        {
                            fsDst.Close();
                            fsDst = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                        Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                        return false;
                    }
                    finally
                    {
                        decStream.Close();
                        decStream = null;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(CLASS_KEY + ":" + ex.Message);
                    Trace.WriteLine(CLASS_KEY + ":" + ex.Message);

                    return false;
                }
                finally
                {
                    fsSrc.Close();
                    fsSrc = null;
                    rijndaelCipher = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(CLASS_KEY + ":" + ex.ToString());

                return false;
            }
        }//--end DecryptFile(string pSrcFilePath, string pDstFilePath)

        /// <summary>
        /// Only suppresses finalization; with nothing held between calls, implementing IDisposable
        /// just lets instances sit in using blocks.
        /// </summary>
        public void Dispose() {
            GC.SuppressFinalize(this);
        }

    }//---------------------ENDEXTERN CLASSComCryptA----------------------//

}
