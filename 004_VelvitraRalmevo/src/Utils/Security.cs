/*
 * Produces and checks salted SHA-512 hashes of strings. MakeHash draws an 8-byte random salt,
 * hashes the salt followed by the UTF-16 bytes of the input, and returns Base64 of salt plus hash,
 * 72 bytes in all. VerifyHash expects exactly that layout: it takes the first 8 bytes as the salt,
 * rehashes the input the same way and compares the result with the remaining bytes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Velvitra.Ralmevo.Utils
{
    static class Security
    {
        /// <summary>
        /// Fills a new array of nLength bytes from the cryptographic random generator.
        /// </summary>
        internal static byte[] GenerateRandomSalt(int nLength)
        {
            var cbSalt = new byte[nLength];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(cbSalt);
            }
            return cbSalt;
        }

        public static string MakeHash(string strIn)
        {
            var cbSalt = GenerateRandomSalt(8);
            var cbIn = Encoding.Unicode.GetBytes(strIn);

            var cb = new byte[cbIn.Length + cbSalt.Length];
            cbSalt.CopyTo(cb, 0);
            cbIn.CopyTo(cb, cbSalt.Length);

            using (var sha = SHA512.Create())
            {
                var hash = sha.ComputeHash(cb);

                cb = new byte[hash.Length + cbSalt.Length];
                cbSalt.CopyTo(cb, 0);
                hash.CopyTo(cb, cbSalt.Length);

                return Convert.ToBase64String(cb);
            }
        }

        public static bool VerifyHash(string strIn, string strHash)
        {
            if (string.IsNullOrEmpty(strHash))
                return false;

            // Convert Base64 encoded string to bytes.
            var cb = Convert.FromBase64String(strHash);
            // A decoded value of 8 bytes or fewer has no hash after the salt and is rejected; text
            // that is not valid Base64 makes FromBase64String throw instead.
            if (cb.Length <= 8)
                return false;

            // Split salt and hash.
            var cbSalt = new byte[8];
            var cbHash = new byte[cb.Length - 8];
            Array.Copy(cb, 0, cbSalt, 0, 8);
            Array.Copy(cb, cbSalt.Length, cbHash, 0, cbHash.Length);

            // Prepare salted plaintext.
            var cbPlain = Encoding.Unicode.GetBytes(strIn);
            var cbSaltedPlain = new byte[cbPlain.Length + cbSalt.Length];
            cbSalt.CopyTo(cbSaltedPlain, 0);
            cbPlain.CopyTo(cbSaltedPlain, cbSalt.Length);

            // Compare hash values.
            using (var sha = SHA512.Create())
            {
                var hashNew = sha.ComputeHash(cbSaltedPlain);
                if (hashNew.Length != cbHash.Length)
                    return false;

                return hashNew.SequenceEqual(cbHash);
            }
        }
    }
}
