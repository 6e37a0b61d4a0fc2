/*
 * Encrypts text with Rijndael (128-bit blocks, the class's default CBC mode and PKCS7 padding) and
 * decrypts it again, either to a file or to a Base64 string. Each method builds its key from the
 * UTF-16 bytes of a password and uses GetSaltByteArray as the IV, so the same password and text
 * always give the same ciphertext. EncryptFileData goes through EncryptInByteArr, which writes the
 * password's ASCII bytes ahead of the ciphertext; DecryptFileData reads that 8-byte header back to
 * rebuild the key. EncryptInString and DecryptInString are a matching pair, and an empty password
 * makes both use the salt bytes as the key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SignageApp.Data
{
    /// <summary>
    /// Has no state: every member is static and creates its own crypto objects on each call.
    /// </summary>
    class AppCryptography
    {
        /// <summary>
        /// Encrypt file data
        /// </summary>
        /// <param name="FileContent"></param>
        /// <param name="FilePath"></param>
        public static void EncryptFileData(string FileContent, string FilePath)
        {
            // The random key is passed with AddPasswordInHeader true, so the file carries the key
            // that DecryptFileData reads back. That reader takes exactly 8 header bytes, so the
            // key must encode to 8 ASCII bytes. Exceptions thrown during encryption propagate to
            // the caller, but failures in the write below do not.
            byte[] EncryptedFileContent = AppCryptography.EncryptInByteArr(CommonFunctions.GetRandomUniqueKey(8, 8), FileContent, true);

            // FileMode.Create truncates any existing file. A failed open or write is ignored and
            // the caller gets no signal.
            try
            {
                using System.IO.FileStream fileWriteStrm = new System.IO.FileStream(FilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                fileWriteStrm.Write(EncryptedFileContent, 0, EncryptedFileContent.Length);
            }
            catch (Exception Ex)
            {
            }

            EncryptedFileContent = null;
        }

        /// <summary>
        /// Encrypt file content
        /// </summary>
        /// <param name="Password"></param>
        /// <param name="Content"></param>
        /// <param name="AddPasswordInHeader"></param>
        /// <returns></returns>
        public static byte[] EncryptInByteArr(string Password, string Content, bool AddPasswordInHeader)
        {
            // Get Encryption key
            System.Text.UnicodeEncoding EncryptionKeyEncoding = new System.Text.UnicodeEncoding();
            // Key bytes are UTF-16, two per character, and Rijndael accepts only 16, 24 or 32
            // bytes, so the password needs 8, 12 or 16 characters. For example, 8 characters give
            // a 16-byte AES-128 key. Other lengths make CreateEncryptor throw.
            byte[] EncryptionKey = EncryptionKeyEncoding.GetBytes(Password);

            // The IV is the same fixed value on every call, and DecryptFileData must use the same
            // one.
            byte[] SaltByteArr = GetSaltByteArray();

            // Encrypt it to memory
            RijndaelManaged RijndaelCrypto = new RijndaelManaged();

            // Seting block encryption size
            RijndaelCrypto.BlockSize = 128;

            MemoryStream memoryStrm = new MemoryStream();
            CryptoStream cryptoStrm = new CryptoStream(memoryStrm, RijndaelCrypto.CreateEncryptor(EncryptionKey, SaltByteArr), CryptoStreamMode.Write);

            byte[] ContentByteArray = System.Text.Encoding.UTF8.GetBytes(Content);

            cryptoStrm.Write(ContentByteArray, 0, ContentByteArray.Length);

            try
            {
                // Writes the PKCS7 padding block, which rounds the ciphertext up to the next
                // multiple of 16 bytes: 20 content bytes become 32, and 16 also become 32.
                cryptoStrm.FlushFinalBlock();
            }
            catch
            {
            }

            cryptoStrm.Close();
            cryptoStrm = null;

            // In header add secret password
            ASCIIEncoding PasswordEncoding = new System.Text.ASCIIEncoding();
            // The header uses ASCII, one byte per character, while the key uses UTF-16, so an
            // 8-character password gives 8 header bytes but 16 key bytes.
            byte[] PasswordByteArray = PasswordEncoding.GetBytes(Password);

            MemoryStream outMemoryStrm = new MemoryStream();
            BinaryWriter binaryWriteStrm = new BinaryWriter(outMemoryStrm);

            if (AddPasswordInHeader == true)
                binaryWriteStrm.Write(PasswordByteArray);

            // The ciphertext follows the optional header directly, with no length field or
            // separator, so the reader must already know the header size.
            binaryWriteStrm.Write(memoryStrm.ToArray());

            binaryWriteStrm.Close();
            memoryStrm.Close();
            memoryStrm = null;

            byte[] Result = outMemoryStrm.ToArray();

            outMemoryStrm.Close();
            outMemoryStrm.Dispose();

            return Result;
        }

        /// <summary>
        /// Decrypt encrypted file of App
        /// </summary>
        /// <param name="FilePath"></param>
        /// <returns></returns>
        public static string DecryptFileData(string FilePath)
        {
            // Stays empty on any failure, including a missing file or a file shorter than 8 bytes.
            string Result = "";

            try
            {
                byte[] PasswordByteArray = new byte[8];
                byte[] FileByteArray = System.IO.File.ReadAllBytes(FilePath);

                // Copies the fixed 8-byte header. A file under 8 bytes throws here, and the outer
                // catch leaves the result empty.
                for (int i = 0; i < 8; i++)
                {
                    PasswordByteArray[i] = FileByteArray[i];
                }

                // Provide password from header
                string Password = (new System.Text.ASCIIEncoding()).GetString(PasswordByteArray);

                // Get Decryption key
                byte[] PasswordReceived = (new System.Text.UnicodeEncoding()).GetBytes(Password);

                // Must match the IV used by EncryptInByteArr.
                byte[] SaltByteArrayDec = GetSaltByteArray();

                MemoryStream orgMemoryStrm = new MemoryStream();
                RijndaelManaged RijndaelCrypto = new RijndaelManaged();

                // Setting block decryption size
                RijndaelCrypto.BlockSize = 128;

                // Everything after the header, from byte 8 to the end, is fed to this stream as
                // ciphertext.
                CryptoStream DecryptionStrm = new CryptoStream(orgMemoryStrm, RijndaelCrypto.CreateDecryptor(PasswordReceived, SaltByteArrayDec), CryptoStreamMode.Write);

                // Decrypt the byte array
                DecryptionStrm.Write(FileByteArray, 8, FileByteArray.Length - 8);

                try
                {
                    DecryptionStrm.FlushFinalBlock();
                }
                catch (Exception Ex)
                {
                    // A wrong key or damaged data: nothing of it is returned.
                    return "";
                }

                DecryptionStrm = null;
                RijndaelCrypto = null;

                // Decrypted bytes are read as UTF-8, matching the encoding EncryptInByteArr used.
                Result = System.Text.Encoding.UTF8.GetString(orgMemoryStrm.ToArray());

                orgMemoryStrm.Close();
                orgMemoryStrm.Dispose();
                orgMemoryStrm = null;
                FileByteArray = null;
            }
            catch (Exception Ex)
            {
            }

            return Result;
        }

        /// <summary>
        /// Decrypt string with given key
        /// </summary>
        /// <param name="Password"></param>
        /// <param name="Content"></param>
        /// <returns></returns>
        public static string DecryptInString(string Password, string Content)
        {
            string Result = "";

            try
            {
                // Get Encryption key
                System.Text.UnicodeEncoding EncryptionKeyEncoding = new System.Text.UnicodeEncoding();
                byte[] EncryptionKey = null;

                // An empty password reuses the salt bytes as the key, so strings made by
                // EncryptInString with an empty password decrypt here. A null password fails in
                // GetBytes, and the caller gets an empty result.
                if (Password == "")
                {
                    EncryptionKey = GetSaltByteArray();
                }
                else if (Password != "")
                {
                    EncryptionKey = EncryptionKeyEncoding.GetBytes(Password);
                }

                byte[] SaltByteArrayDec = GetSaltByteArray();

                MemoryStream orgMemoryStrm = new MemoryStream();
                RijndaelManaged RijndaelCrypto = new RijndaelManaged();
                RijndaelCrypto.BlockSize = 128;

                CryptoStream DecryptionStrm = new CryptoStream(orgMemoryStrm, RijndaelCrypto.CreateDecryptor(EncryptionKey, SaltByteArrayDec), CryptoStreamMode.Write);

                // Invalid Base64 throws FormatException, which the outer catch turns into an empty
                // result.
                byte[] ContentByteArray = System.Convert.FromBase64String(Content);

                DecryptionStrm.Write(ContentByteArray, 0, ContentByteArray.Length);

                try
                {
                    DecryptionStrm.FlushFinalBlock();
                }
                catch (Exception Ex)
                {
                    // A wrong key or damaged data: nothing of it is returned.
                    return "";
                }

                DecryptionStrm = null;

                Result = System.Text.Encoding.UTF8.GetString(orgMemoryStrm.ToArray());

                orgMemoryStrm.Close();
                orgMemoryStrm = null;
            }
            catch (Exception Ex)
            {
            }

            return Result;
        }

        /// <summary>
        /// Encrypt string with given key
        /// </summary>
        /// <param name="Password"></param>
        /// <param name="Content"></param>
        /// <returns></returns>
        public static string EncryptInString(string Password, string Content)
        {
            // Stays empty if key setup or encryption throws, for example when the password length
            // is not a valid key size.
            string Result = "";

            try
            {
                // Get Encryption key
                System.Text.UnicodeEncoding EncryptionKeyEncoding = new System.Text.UnicodeEncoding();
                byte[] EncryptionKey = null;

                // Uses the same key rule as DecryptInString, and the two must stay matched for
                // round trips to work.
                if (Password == "")
                {
                    EncryptionKey = GetSaltByteArray();
                }
                else if (Password != "")
                {
                    EncryptionKey = EncryptionKeyEncoding.GetBytes(Password);
                }

                byte[] SaltByteArray = GetSaltByteArray();

                // Encrypt it to memory
                RijndaelManaged RijndaelCrypto = new RijndaelManaged();
                RijndaelCrypto.BlockSize = 128;

                MemoryStream memoryStrm = new MemoryStream();
                CryptoStream cryptoStrm = new CryptoStream(memoryStrm, RijndaelCrypto.CreateEncryptor(EncryptionKey, SaltByteArray), CryptoStreamMode.Write);

                byte[] ContentByteArray = System.Text.Encoding.UTF8.GetBytes(Content);

                cryptoStrm.Write(ContentByteArray, 0, ContentByteArray.Length);

                try
                {
                    cryptoStrm.FlushFinalBlock();
                }
                catch (Exception Ex)
                {
                }

                cryptoStrm.Close();
                cryptoStrm = null;

                // Base64 turns the binary ciphertext into storable text, and DecryptInString
                // decodes it first.
                Result = System.Convert.ToBase64String(memoryStrm.ToArray());

                memoryStrm.Close();
                memoryStrm = null;
            }
            catch (Exception Ex)
            {
            }

            return Result;
        }

        /// <summary>
        /// Get salt byte array
        /// </summary>
        /// <returns></returns>
        public static byte[] GetSaltByteArray()
        {
            // Returns the UTF-16 bytes of a fixed string, identical on every call. It serves as
            // the IV everywhere and as the key for empty passwords, so its byte length must be
            // valid for both uses.
            return new System.Text.UnicodeEncoding().GetBytes("CHANGEME");
        }
    }
}
