/*
 * Produces keyed SHA-256 hashes in Base64 by hashing one of several secrets, a colon and the data
 * as UTF-8.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Gartabex
{
    public static class GartabexHash
    {
        private static string[] _secret = { "<hash-secret>" };

        public static void Initialize(string secret)
        {
            // "a|b|c" becomes three secrets; a null or empty value keeps the current list.
            if (!string.IsNullOrEmpty(secret))
                _secret = secret.Split('|');
        }

        public static string Hash(string data, int modulus = 0)
        {
            if (data == null)
                return null;
            using (SHA256 sha = SHA256.Create())
            {
                // modulus picks a secret by remainder: with three secrets, modulus 4 uses index 1.
                // A negative modulus gives a negative index.
                return Convert.ToBase64String(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(_secret[modulus % _secret.Length] + ":" + data)));
            }
        }
    }
}
