/*
 * Computes MD5 or SHA-1 digests of files and strings as lowercase hexadecimal text, and compares
 * such text with a freshly computed digest. The integer type constants select the algorithm in the
 * dispatching methods, which fall back to an empty string or false for any other value. File
 * digests stream the file through the hash provider, while string digests hash the
 * Encoding.Default bytes of the input. Each comparison recomputes the digest and checks it with
 * ordinal, case-sensitive equality.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Peltalix
{
    public class ComputeHash : IDisposable
    {
        /// <summary>
        /// Selector values for the int-based methods; only these two are recognized.
        /// </summary>
        public const int HASH_TYPE_MD5 = 0;
        public const int HASH_TYPE_SHA1 = 1;

        //==================================================================================
        // Compute Hash
        //==================================================================================


        // Compute the Hash value of a file by the special type
        public string ComputeFileHash(int iType, string strFileName)
        {
            // An unrecognized iType returns an empty string, which no real digest produces, since
            // MD5 text is 32 characters and SHA-1 text 40.
            switch (iType)
            {
                case ComputeHash.HASH_TYPE_MD5:
                    return ComputeFileHashMD5(strFileName);
                case ComputeHash.HASH_TYPE_SHA1:
                    return ComputeFileHashSHA1(strFileName);
            }
            return "";
        }

        // Compute the Hash value of a string by the special type
        public string ComputeStringHash(int iType, string strInput)
        {
            switch (iType)
            {
                case ComputeHash.HASH_TYPE_MD5:
                    return ComputeStringHashMD5(strInput);
                case ComputeHash.HASH_TYPE_SHA1:
                    return ComputeStringHashSHA1(strInput);
            }
            return "";
        }

        // Compute the Hash(MD5) value of a file
        public string ComputeFileHashMD5(string strFileName)
        {
            string HashResult = null;
            // A missing or unreadable file throws from this constructor straight to the caller; no
            // result string is returned in that case.
            FileStream FileStreamInstance = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
            MD5CryptoServiceProvider MD5CryptoServiceProviderIntance = new MD5CryptoServiceProvider();
            byte[] HashBytes = null;
            try
            {
                HashBytes = MD5CryptoServiceProviderIntance.ComputeHash(FileStreamInstance);
            }
            finally
            {
                //Clear the FileStreamInstance resourse
                FileStreamInstance.Close();
                FileStreamInstance = null;
            }

            HashResult = "";
            // Each byte becomes two lowercase hex digits, 0x0A as "0a" for example, giving 32
            // characters for the 16-byte MD5 digest.
            foreach (byte HashByte in HashBytes)
            {
                HashResult += HashByte.ToString("x2");
            }
            //Clear the MD5CryptoServiceProviderIntance resourse
            MD5CryptoServiceProviderIntance.Clear();
            MD5CryptoServiceProviderIntance = null;
            return HashResult;
        }

        // Compute the Hash(MD5) value of a string
        public string ComputeStringHashMD5(string strInput)
        {
            string HashResult = null;
            byte[] inputBytes = null;
            // Encoding.Default decides the bytes hashed, so a digest matches one computed
            // elsewhere only when the same encoding produced the bytes; a null input throws
            // ArgumentNullException from GetBytes.
            inputBytes = Encoding.Default.GetBytes(strInput);
            MD5CryptoServiceProvider MD5CryptoServiceProviderIntance = new MD5CryptoServiceProvider();
            byte[] HashBytes = MD5CryptoServiceProviderIntance.ComputeHash(inputBytes);

            HashResult = "";
            foreach (byte HashByte in HashBytes)
            {
                HashResult += HashByte.ToString("x2");
            }
            //Clear the MD5CryptoServiceProviderIntance resourse
            MD5CryptoServiceProviderIntance.Clear();
            MD5CryptoServiceProviderIntance = null;
            return HashResult;
        }

        // Compute the Hash(SHA1) value of a file
        public string ComputeFileHashSHA1(string strFileName)
        {
            string HashResult = null;
            FileStream FileStreamInstance = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
            SHA1CryptoServiceProvider SHA1CryptoServiceProviderIntance = new SHA1CryptoServiceProvider();
            byte[] HashBytes = null;
            try
            {
                HashBytes = SHA1CryptoServiceProviderIntance.ComputeHash(FileStreamInstance);
            }
            finally
            {
                //Clear the FileStreamInstance resourse
                FileStreamInstance.Close();
                FileStreamInstance = null;
            }

            HashResult = "";
            foreach (byte HashByte in HashBytes)
            {
                // Same hex formatting as the MD5 methods, giving 40 characters for the 20-byte
                // SHA-1 digest.
                HashResult += HashByte.ToString("x2");
            }
            //Clear the SHA1CryptoServiceProviderIntance resourse
            SHA1CryptoServiceProviderIntance.Clear();
            SHA1CryptoServiceProviderIntance = null;
            return HashResult;
        }

        // Compute the Hash(SHA1) value of a string
        public string ComputeStringHashSHA1(string strInput)
        {
            string HashResult = null;
            byte[] inputBytes = null;
            inputBytes = Encoding.Default.GetBytes(strInput);
            SHA1CryptoServiceProvider SHA1CryptoServiceProviderIntance = new SHA1CryptoServiceProvider();
            byte[] HashBytes = SHA1CryptoServiceProviderIntance.ComputeHash(inputBytes);

            HashResult = "";
            foreach (byte HashByte in HashBytes)
            {
                HashResult += HashByte.ToString("x2");
            }
            //Clear the SHA1CryptoServiceProviderIntance resourse
            SHA1CryptoServiceProviderIntance.Clear();
            SHA1CryptoServiceProviderIntance = null;
            return HashResult;
        }

        //==================================================================================
        // Compare Hash
        //==================================================================================

        // Compare Hash Value for File(Computed by the special type)
        public bool CompareFileHash(int iType, string strHash, string strFileName)
        {
            // An unrecognized iType reports a mismatch instead of throwing.
            switch (iType)
            {
                case ComputeHash.HASH_TYPE_MD5:
                    return CompareFileHashMD5(strHash, strFileName);
                case ComputeHash.HASH_TYPE_SHA1:
                    return CompareFileHashSHA1(strHash, strFileName);
            }
            return false;
        }

        // Compare Hash Value for File(Computed by MD5)
        public bool CompareFileHashMD5(string strHash, string strFileName)
        {
            // string.Equals is ordinal and case-sensitive, so an expected value written in
            // uppercase hex never matches the lowercase computed one; a null strHash also gives
            // false.
            if (ComputeFileHashMD5(strFileName).Equals(strHash))
            {
                return true;
            }
            return false;
        }

        // Compare Hash Value for File(Computed by SHA1)
        public bool CompareFileHashSHA1(string strHash, string strFileName)
        {
            if (ComputeFileHashSHA1(strFileName).Equals(strHash))
            {
                return true;
            }
            return false;
        }

        // Compare Hash Value for String(Computed by the special type)
        public bool CompareStringHash(int iType, string strHash, string strInput)
        {
            switch (iType)
            {
                case ComputeHash.HASH_TYPE_MD5:
                    return CompareStringHashMD5(strHash, strInput);
                case ComputeHash.HASH_TYPE_SHA1:
                    return CompareStringHashSHA1(strHash, strInput);
            }
            return false;
        }

        // Compare Hash Value for String(Computed by MD5)
        public bool CompareStringHashMD5(string strHash, string strInput)
        {
            if (ComputeStringHashMD5(strInput).Equals(strHash))
            {
                return true;
            }
            return false;
        }

        // Compare Hash Value for String(Computed by SHA1)
        public bool CompareStringHashSHA1(string strHash, string strInput)
        {
            if (ComputeStringHashSHA1(strInput).Equals(strHash))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holds no resources; Dispose only suppresses finalization.
        /// </summary>
        public void Dispose() {
            GC.SuppressFinalize(this);
        }
    }//end class
}
