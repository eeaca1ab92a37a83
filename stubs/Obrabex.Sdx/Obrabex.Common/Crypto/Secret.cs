// Stand-in for the maker's Obrabex.Common.Crypto.Secret and SecretProtection: a byte[]-backed secret that zeroes its bytes on Dispose and can be protected with ProtectedData.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// The scope used to protect a secret's bytes (None leaves them as they are).
    /// </summary>
    public enum SecretProtection
    {
        None,
        CurrentUser,
        LocalMachine
    }

    /// <summary>
    /// Holds secret bytes (a password or an entropy key). Dispose zeroes them.
    /// </summary>
    public sealed class Secret : IDisposable
    {
        private readonly byte[] _data;
        private bool _disposed;

        private Secret(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// A secret holding the UTF-8 bytes of the string.
        /// </summary>
        public static Secret FromString(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            return new Secret(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// A secret from bytes that were protected with the given scope (copied as is for None).
        /// Throws CryptographicException when the bytes were not protected with that scope.
        /// </summary>
        public static Secret FromByteArray(byte[] data, SecretProtection protection)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (protection == SecretProtection.None)
                return new Secret((byte[])data.Clone());
            return new Secret(ProtectedData.Unprotect(data, null, ToScope(protection)));
        }

        /// <summary>
        /// A new secret holding this secret's bytes protected with the given scope.
        /// </summary>
        public Secret Protect(SecretProtection protection)
        {
            ThrowIfDisposed();
            if (protection == SecretProtection.None)
                return Copy();
            return new Secret(ProtectedData.Protect(_data, null, ToScope(protection)));
        }

        /// <summary>
        /// A copy of the bytes; the caller owns it.
        /// </summary>
        public byte[] DataToArray()
        {
            ThrowIfDisposed();
            return (byte[])_data.Clone();
        }

        public Secret Copy()
        {
            ThrowIfDisposed();
            return new Secret((byte[])_data.Clone());
        }

        internal string ToUnsecureString()
        {
            ThrowIfDisposed();
            return Encoding.UTF8.GetString(_data);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                Array.Clear(_data, 0, _data.Length);
                _disposed = true;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException("Secret");
        }

        private static DataProtectionScope ToScope(SecretProtection protection)
        {
            return protection == SecretProtection.LocalMachine
                ? DataProtectionScope.LocalMachine
                : DataProtectionScope.CurrentUser;
        }
    }
}
