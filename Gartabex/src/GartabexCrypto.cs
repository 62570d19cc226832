/*
 * Encrypts and decrypts strings with Triple DES under a key derived from a shared password.
 * Encrypt encodes the text as UTF-16, encrypts it in ECB mode with PKCS7 padding and returns
 * Base64; Decrypt reverses each step. Both derive the 16-byte key as the MD5 hash of the
 * password's UTF-8 bytes, so text round-trips only while the password stays the same.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Gartabex
{
    public static class GartabexCrypto
    {
        /// <summary>
        /// Used until Initialize replaces it; static, so one password is shared by every caller in
        /// the process.
        /// </summary>
        private static string _Pwd = "<crypto-password>";

        private static byte[] encrypt(byte[] clearData, byte[] Key)
        {
            byte[] encryptedData;
            using (TripleDES alg = TripleDES.Create())
            {
                alg.Key = Key;
                alg.Mode = CipherMode.ECB;
                alg.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform encryptor = alg.CreateEncryptor())
                {
                    encryptedData = encryptor.TransformFinalBlock(clearData, 0, clearData.Length);
                }
            }
            return encryptedData;
        }

        private static byte[] decrypt(byte[] cipherData, byte[] Key)
        {
            byte[] clearData;
            using (TripleDES alg = TripleDES.Create())
            {
                alg.Key = Key;
                alg.Mode = CipherMode.ECB;
                alg.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = alg.CreateDecryptor())
                {
                    clearData = decryptor.TransformFinalBlock(cipherData, 0, cipherData.Length);
                }
            }
            return clearData;
        }

        public static void Initialize(string secret)
        {
            // Null keeps the current password; any other value, including an empty string,
            // replaces it.
            _Pwd = secret ?? _Pwd;
        }

        public static string Encrypt(string text)
        {
            byte[] clearData = Encoding.Unicode.GetBytes(text);
            byte[] pwdData;
            using (MD5 md5 = MD5.Create())
            {
                // The 16-byte MD5 digest is used directly as the Triple DES key.
                pwdData = md5.ComputeHash(Encoding.UTF8.GetBytes(_Pwd));
            }
            return Convert.ToBase64String(encrypt(clearData, pwdData));
        }

        public static string Decrypt(string cipherText)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            byte[] pwdData;
            using (MD5 md5 = MD5.Create())
            {
                pwdData = md5.ComputeHash(Encoding.UTF8.GetBytes(_Pwd));
            }
            var clearBytes = decrypt(cipherBytes, pwdData);
            // Must use the same UTF-16 encoding that Encrypt used before encrypting.
            return Encoding.Unicode.GetString(clearBytes);
        }
    }
}
