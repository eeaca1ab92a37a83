// Stand-in helper (no maker's type): authenticated encryption of the user cache's files and the service's entropy blobs (AES-256-CBC + HMAC-SHA256).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Obrabex.Sdx.EsiLibrary
{
    internal static class LocalCrypto
    {
        /// <summary>
        /// IV (16) | ciphertext | HMAC-SHA256 (32) over IV and ciphertext; AES and HMAC keys are
        /// SHA-256 of the key material with a distinct suffix.
        /// </summary>
        public static byte[] Protect(byte[] data, byte[] keyMaterial)
        {
            byte[] aesKey = SubKey(keyMaterial, 1), macKey = SubKey(keyMaterial, 2);
            using (var aes = Aes.Create())
            using (var output = new MemoryStream())
            {
                aes.GenerateIV();
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var encryptor = aes.CreateEncryptor(aesKey, aes.IV))
                {
                    byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    output.Write(cipher, 0, cipher.Length);
                }
                using (var hmac = new HMACSHA256(macKey))
                {
                    byte[] mac = hmac.ComputeHash(output.GetBuffer(), 0, (int)output.Length);
                    output.Write(mac, 0, mac.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// The data, or null when the key does not open the blob or it is damaged.
        /// </summary>
        public static byte[] Unprotect(byte[] blob, byte[] keyMaterial)
        {
            if (blob == null || blob.Length < 16 + 16 + 32)
                return null;
            byte[] aesKey = SubKey(keyMaterial, 1), macKey = SubKey(keyMaterial, 2);
            int body = blob.Length - 32;
            byte[] mac;
            using (var hmac = new HMACSHA256(macKey))
                mac = hmac.ComputeHash(blob, 0, body);
            int diff = 0;
            for (int i = 0; i < 32; i++)
                diff |= mac[i] ^ blob[body + i];
            if (diff != 0)
                return null;
            byte[] iv = new byte[16];
            Buffer.BlockCopy(blob, 0, iv, 0, 16);
            try
            {
                using (var aes = Aes.Create())
                using (var decryptor = aes.CreateDecryptor(aesKey, iv))
                    return decryptor.TransformFinalBlock(blob, 16, body - 16);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Key material from a user name and password (PBKDF2, salt from the lower-cased user name).
        /// </summary>
        public static byte[] PasswordKey(string username, byte[] password)
        {
            byte[] salt;
            using (var sha = SHA256.Create())
                salt = sha.ComputeHash(Encoding.UTF8.GetBytes("obrabex-session:" + username.ToLowerInvariant()));
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000))
                return kdf.GetBytes(32);
        }

        static byte[] SubKey(byte[] keyMaterial, byte purpose)
        {
            var input = new byte[keyMaterial.Length + 1];
            Buffer.BlockCopy(keyMaterial, 0, input, 0, keyMaterial.Length);
            input[keyMaterial.Length] = purpose;
            using (var sha = SHA256.Create())
                return sha.ComputeHash(input);
        }
    }
}
