// Stand-in for the maker's Obrabex.Sdx.Container.ContainerCorruptedException: thrown when a file is not a readable package.
using System;
using System.Runtime.Serialization;

namespace Obrabex.Sdx.Container
{
    /// <summary>The file is not a package, or its header or archive cannot be read.</summary>
    [Serializable]
    public class ContainerCorruptedException : Exception
    {
        public ContainerCorruptedException(string message) : base(message)
        {
        }

        public ContainerCorruptedException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ContainerCorruptedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
