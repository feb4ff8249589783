/*
 * Encrypts strings with Rijndael and decrypts them again, returning ciphertext as Base64 text. The
 * one shared instance turns the caller's key string and a fixed IV string into MD5 hashes, so
 * encrypt and decrypt rebuild the same key and IV on each call. A round trip works only when both
 * calls get the same key string. Any failure gives an empty string instead of an exception.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace FD_IPSW_Downloader
{
    class keyWrapper
    {
        // singleton
        static keyWrapper _this;
        /// <summary>
        /// Builds the single instance on the first call and hands back that same one afterwards.
        /// </summary>
        public static keyWrapper getInstance()
        {
            if (_this == null)
            {
                _this = new keyWrapper();
            }
            return _this;
        }

        private keyWrapper()
        {
        }

        public string encrypt(string plainText, string key)
        {
            try
            {
                using (RijndaelManaged rijndael = new RijndaelManaged())
                {
                    using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                    {
                        // MD5 always yields 16 bytes, so the key is 128-bit whatever the
                        // passphrase length.
                        byte[] key_store = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(key));
                        // The 16-byte hash matches Rijndael's default 16-byte block, so one fixed
                        // IV serves every call; equal plaintext and key therefore give equal
                        // ciphertext.
                        byte[] iv_store = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(g_IV));

                        byte[] plainText_in_byte = System.Text.Encoding.Default.GetBytes(plainText);
                        ICryptoTransform encryptor = rijndael.CreateEncryptor(key_store, iv_store);

                        // With the default PKCS7 padding, output grows to the next multiple of 16,
                        // e.g. 5 bytes become 16 and 16 bytes become 32.
                        byte[] cipherText = encryptor.TransformFinalBlock(plainText_in_byte, 0, plainText_in_byte.Length);

                        return Convert.ToBase64String(cipherText);
                    }
                }
            }
            catch
            {

            }

            return string.Empty;
        }

        public string decrypt(string cipherText, string key)
        {
            try
            {
                using (RijndaelManaged rijndael = new RijndaelManaged())
                {
                    using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                    {
                        byte[] key_store = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(key));
                        byte[] iv_store = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(g_IV));

                        // Malformed Base64 throws here, and a wrong key usually fails the padding
                        // check; both end in the empty-string return.
                        byte[] cipherText_in_byte = Convert.FromBase64String(cipherText);
                        ICryptoTransform decryptor = rijndael.CreateDecryptor(key_store, iv_store);

                        byte[] plainText = decryptor.TransformFinalBlock(cipherText_in_byte, 0, cipherText_in_byte.Length);

                        return System.Text.Encoding.Default.GetString(plainText);
                    }
                }
            }
            catch
            {

            }

            return string.Empty;
        }
        /// <summary>
        /// Encrypt and decrypt both derive their IV from this value, so changing it leaves earlier
        /// ciphertext undecryptable.
        /// </summary>
        private string g_IV = "Fentelix Inc.";
    }
}
