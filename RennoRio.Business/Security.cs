/*
 * Encrypts and decrypts strings with AES, using a key derived from a pass phrase by SHA-256.
 * EncryptString puts a random IV ahead of the cipher text and returns the whole as Base64.
 * DecryptString splits that IV off again, so the same pass phrase must be given to both methods.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RennoRio.Business
{
    /// <summary>
    /// AES encryption of short strings such as the database password, keyed by a pass phrase.
    /// The result is Base64 text of the random IV followed by the cipher text.
    /// </summary>
    public static class Security
    {
        private static byte[] KeyFrom(string passPhrase)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 always yields 32 bytes, so the key is 256-bit whatever the pass phrase's
                // length, and the same pass phrase always gives the same key.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(passPhrase));
            }
        }

        public static string EncryptString(string plainText, string passPhrase)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = KeyFrom(passPhrase);
                // A new random IV on each call makes the same text encrypt to a different string
                // every time.
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV is written in clear ahead of the cipher text, where DecryptString
                    // reads it back.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(data, 0, data.Length);
                    }
                    // ToArray runs after the CryptoStream is disposed, because disposing it writes
                    // the final padded block. Called inside that using block, ToArray would miss
                    // that block.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string DecryptString(string cipherText, string passPhrase)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = KeyFrom(passPhrase);
                // BlockSize is 128 bits, so the IV is 16 bytes. A 48-byte decoded string splits
                // into a 16-byte IV and 32 bytes of cipher text.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                // This MemoryStream reads only the bytes after the IV from the decoded array.
                using (MemoryStream ms = new MemoryStream(data, iv.Length, data.Length - iv.Length))
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cs, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
