/*
 * Encrypts request bodies and decrypts reply bodies for SOLNOTECRainBird, with both directions
 * deriving the same AES key from the password.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Rain Bird request cipher: AES-256-CBC, key = SHA-256 of the password, with a random IV. The
    /// plaintext is filled up to whole blocks with 0x10 bytes. The message is a 32 byte SHA-256 of the
    /// plaintext, a 16 byte IV and the ciphertext. With a blank password the payload is plain text.
    /// </summary>
    public static class RainBirdCrypto
    {
        #region Encrypt

        public static byte[] encrypt(string json, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return Encoding.UTF8.GetBytes(json);
            }

            // A newline is added before encryption, but the hash below covers the JSON without it.
            byte[] plain = Encoding.UTF8.GetBytes(json + "\n");

            // PaddingMode.None needs whole blocks: 37 bytes get 11 fill bytes to reach 48, and a
            // multiple of 16 gets none.
            int pad = (16 - (plain.Length % 16)) % 16;

            byte[] padded = new byte[plain.Length + pad];

            Buffer.BlockCopy(plain, 0, padded, 0, plain.Length);

            for (int i = plain.Length; i < padded.Length; i++)
            {
                padded[i] = 16;
            }

            // Each message gets a fresh random IV, which travels in the message so decrypt can
            // read it back.
            byte[] iv = new byte[16];

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }

            byte[] hash;

            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
            }

            byte[] ciphertext;

            using (Aes aes = Aes.Create())
            {
                aes.Key = key(password);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;

                using (ICryptoTransform transform = aes.CreateEncryptor())
                {
                    ciphertext = transform.TransformFinalBlock(padded, 0, padded.Length);
                }
            }

            byte[] message = new byte[hash.Length + iv.Length + ciphertext.Length];

            Buffer.BlockCopy(hash, 0, message, 0, hash.Length);
            Buffer.BlockCopy(iv, 0, message, hash.Length, iv.Length);
            Buffer.BlockCopy(ciphertext, 0, message, hash.Length + iv.Length, ciphertext.Length);

            return message;
        }

        #endregion

        #region Decrypt

        /// <summary>
        /// Returns null for a null message or a wrong length, below 48 bytes or with a body that is
        /// not whole blocks. The leading hash is not checked, so a wrong password gives unreadable
        /// text rather than null; callers test for the JSON prefix.
        /// </summary>
        public static string decrypt(byte[] message, string password)
        {
            if (message == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(password))
            {
                return Encoding.UTF8.GetString(message);
            }

            if (message.Length < 48 || (message.Length - 48) % 16 != 0)
            {
                return null;
            }

            byte[] iv = new byte[16];

            Buffer.BlockCopy(message, 32, iv, 0, 16);

            byte[] plain;

            using (Aes aes = Aes.Create())
            {
                aes.Key = key(password);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;

                using (ICryptoTransform transform = aes.CreateDecryptor())
                {
                    plain = transform.TransformFinalBlock(message, 48, message.Length - 48);
                }
            }

            // Strips fill bytes, then the newline, then NULs, then whitespace.
            return Encoding.UTF8.GetString(plain).TrimEnd('\u0010').TrimEnd('\n').TrimEnd('\0').Trim();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The 32-byte SHA-256 digest serves directly as the AES-256 key.
        /// </summary>
        static byte[] key(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(password));
            }
        }

        #endregion
    }
}
