// Stand-in for the maker's Obrabex.Common.Crypto.UserEntropyCryptor: encrypts/decrypts a user's entropy key with a key derived from user name and password.
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using Obrabex.Sdx.EsiLibrary;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Entropy blobs are sealed by LocalCrypto (AES-256-CBC + HMAC-SHA256) with key material from
    /// PBKDF2 (1000 iterations) over the password, salted with the SHA-256 of the lower-cased user name.
    /// </summary>
    public static class UserEntropyCryptor
    {
        /// <summary>
        /// Throws InvalidCredentialException when the password (or user) does not match the blob.
        /// </summary>
        public static Secret Decrypt(string user, Secret password, byte[] encryptedEntropy)
        {
            if (encryptedEntropy == null)
                throw new ArgumentNullException("encryptedEntropy");
            byte[] key = DeriveKey(user, password);
            try
            {
                byte[] entropy = LocalCrypto.Unprotect(encryptedEntropy, key);
                if (entropy == null)
                    throw new InvalidCredentialException("The password does not match the user's stored key.");
                return Secret.FromByteArray(entropy, SecretProtection.None);
            }
            finally
            {
                Array.Clear(key, 0, key.Length);
            }
        }

        /// <summary>
        /// The service side: encrypts the entropy for the user with the password.
        /// </summary>
        internal static byte[] Encrypt(string user, Secret password, Secret entropy)
        {
            if (entropy == null)
                throw new ArgumentNullException("entropy");
            byte[] key = DeriveKey(user, password);
            byte[] plain = entropy.DataToArray();
            try
            {
                return LocalCrypto.Protect(plain, key);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                Array.Clear(key, 0, key.Length);
            }
        }

        private static byte[] DeriveKey(string user, Secret password)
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
                    return kdf.GetBytes(32);
            }
            finally
            {
                Array.Clear(pw, 0, pw.Length);
            }
        }
    }
}
