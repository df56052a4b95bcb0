using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MediaPlayer.Shared.Components.Security
{
    /// <summary>
    /// AES-256 with a key derived from the passphrase and a random salt, and an HMAC over the
    /// result, so text made with another passphrase, or not made here at all, fails to decrypt
    /// instead of yielding garbage. The Base64 text holds salt, IV, cipher text and HMAC.
    /// </summary>
    public static class StringCipher
    {
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int Iterations = 10000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            var salt = RandomBytes(SaltSize);
            var iv = RandomBytes(IvSize);
            DeriveKeys(passPhrase, salt, out var aesKey, out var macKey);

            byte[] cipher;
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(aesKey, iv))
            {
                var plainBytes = Encoding.UTF8.GetBytes(plainText);
                cipher = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            }

            var data = salt.Concat(iv).Concat(cipher).ToArray();
            using (var hmac = new HMACSHA256(macKey))
            {
                return Convert.ToBase64String(data.Concat(hmac.ComputeHash(data)).ToArray());
            }
        }

        /// <summary>
        /// Throws (FormatException or CryptographicException) for text that Encrypt did not make
        /// with this passphrase, the empty text included.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            var bytes = Convert.FromBase64String(cipherText ?? "");
            if (bytes.Length < SaltSize + IvSize + MacSize + 16)
            {
                throw new CryptographicException("The text is too short to be encrypted text.");
            }

            var data = bytes.Take(bytes.Length - MacSize).ToArray();
            var salt = data.Take(SaltSize).ToArray();
            var iv = data.Skip(SaltSize).Take(IvSize).ToArray();
            DeriveKeys(passPhrase, salt, out var aesKey, out var macKey);

            using (var hmac = new HMACSHA256(macKey))
            {
                if (!hmac.ComputeHash(data).SequenceEqual(bytes.Skip(data.Length)))
                {
                    throw new CryptographicException("The text was not encrypted with this passphrase.");
                }
            }

            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(aesKey, iv))
            {
                var cipher = data.Skip(SaltSize + IvSize).ToArray();
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static void DeriveKeys(string passPhrase, byte[] salt, out byte[] aesKey, out byte[] macKey)
        {
            using (var derive = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                aesKey = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return bytes;
        }
    }
}
