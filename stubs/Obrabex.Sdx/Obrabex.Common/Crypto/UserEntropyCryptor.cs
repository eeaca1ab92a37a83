// Stand-in for the maker's Obrabex.Common.Crypto.UserEntropyCryptor: encrypts/decrypts a user's entropy key with a key derived from user name and password.
using System;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Entropy blobs are IV (16) | AES-256-CBC ciphertext | HMAC-SHA256 (32) over IV and ciphertext.
    /// The AES and HMAC keys come from PBKDF2 (1000 iterations) over the password, salted with the
    /// SHA-256 of the lower-cased user name (PBKDF2 needs a salt of at least 8 bytes).
    /// </summary>
    public static class UserEntropyCryptor
    {
        private const int IvSize = 16;
        private const int MacSize = 32;

        /// <summary>
        /// Throws InvalidCredentialException when the password (or user) does not match the blob.
        /// </summary>
        public static Secret Decrypt(string user, Secret password, byte[] encryptedEntropy)
        {
            if (encryptedEntropy == null)
                throw new ArgumentNullException("encryptedEntropy");
            byte[] aesKey, macKey;
            DeriveKeys(user, password, out aesKey, out macKey);
            try
            {
                if (encryptedEntropy.Length < IvSize + 16 + MacSize)
                    throw new CryptographicException("Entropy data too short");
                int bodyLength = encryptedEntropy.Length - MacSize;
                byte[] mac;
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    mac = hmac.ComputeHash(encryptedEntropy, 0, bodyLength);
                int diff = 0;
                for (int i = 0; i < MacSize; i++)
                    diff |= mac[i] ^ encryptedEntropy[bodyLength + i];
                if (diff != 0)
                    throw new CryptographicException("Entropy authentication failed");

                byte[] iv = new byte[IvSize];
                Buffer.BlockCopy(encryptedEntropy, 0, iv, 0, IvSize);
                using (Aes aes = Aes.Create())
                using (ICryptoTransform decryptor = aes.CreateDecryptor(aesKey, iv))
                {
                    return Secret.FromByteArray(
                        decryptor.TransformFinalBlock(encryptedEntropy, IvSize, bodyLength - IvSize),
                        SecretProtection.None);
                }
            }
            catch (CryptographicException ex)
            {
                throw new InvalidCredentialException("The password does not match the user's stored key.", ex);
            }
            finally
            {
                Array.Clear(aesKey, 0, aesKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }
        }

        /// <summary>
        /// The service side: encrypts the entropy for the user with the password.
        /// </summary>
        internal static byte[] Encrypt(string user, Secret password, Secret entropy)
        {
            if (entropy == null)
                throw new ArgumentNullException("entropy");
            byte[] aesKey, macKey;
            DeriveKeys(user, password, out aesKey, out macKey);
            byte[] plain = entropy.DataToArray();
            try
            {
                using (Aes aes = Aes.Create())
                using (MemoryStream output = new MemoryStream())
                {
                    aes.GenerateIV();
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (ICryptoTransform encryptor = aes.CreateEncryptor(aesKey, aes.IV))
                    {
                        byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                        output.Write(cipher, 0, cipher.Length);
                    }
                    using (HMACSHA256 hmac = new HMACSHA256(macKey))
                    {
                        byte[] mac = hmac.ComputeHash(output.GetBuffer(), 0, (int)output.Length);
                        output.Write(mac, 0, mac.Length);
                    }
                    return output.ToArray();
                }
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                Array.Clear(aesKey, 0, aesKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }
        }

        private static void DeriveKeys(string user, Secret password, out byte[] aesKey, out byte[] macKey)
        {
            if (string.IsNullOrEmpty(user))
                throw new ArgumentException("Invalid user name", "user");
            if (password == null)
                throw new ArgumentNullException("password");
            byte[] salt;
            using (SHA256 sha = SHA256.Create())
                salt = sha.ComputeHash(Encoding.UTF8.GetBytes(user.ToLowerInvariant()));
            byte[] pw = password.DataToArray();
            try
            {
                using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(pw, salt, 1000))
                {
                    aesKey = kdf.GetBytes(32);
                    macKey = kdf.GetBytes(32);
                }
            }
            finally
            {
                Array.Clear(pw, 0, pw.Length);
            }
        }
    }
}
