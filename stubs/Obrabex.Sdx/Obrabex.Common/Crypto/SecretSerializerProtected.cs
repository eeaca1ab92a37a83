// Stand-in for the maker's Obrabex.Common.Crypto.SecretSerializerProtected: a serializable carrier of a secret's protected bytes (sent over IPC).
using System;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Carries a secret across IPC or storage as bytes protected with a scope; ToSecret turns it back.
    /// </summary>
    [Serializable]
    public class SecretSerializerProtected
    {
        public SecretSerializerProtected()
        {
        }

        public SecretSerializerProtected(Secret secret, SecretProtection protection)
        {
            if (secret == null)
                throw new ArgumentNullException("secret");
            using (Secret protectedSecret = secret.Protect(protection))
            {
                Data = protectedSecret.DataToArray();
            }
            Protection = protection;
        }

        public byte[] Data { get; set; }

        public SecretProtection Protection { get; set; }

        /// <summary>
        /// The secret, unprotected with the scope it was protected with.
        /// </summary>
        public Secret ToSecret()
        {
            return Secret.FromByteArray(Data, Protection);
        }
    }
}
