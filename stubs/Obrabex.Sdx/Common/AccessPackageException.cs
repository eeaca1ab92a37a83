// Stand-in for the maker's Obrabex.Sdx.Common.AccessPackageException: a package may not be opened now (outside its access dates).
using System;
using System.Runtime.Serialization;

namespace Obrabex.Sdx.Common
{
    /// <summary>The package cannot be opened at this time.</summary>
    [Serializable]
    public class AccessPackageException : Exception
    {
        public AccessPackageException(string message) : base(message)
        {
        }

        public AccessPackageException(string message, Exception inner) : base(message, inner)
        {
        }

        protected AccessPackageException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
