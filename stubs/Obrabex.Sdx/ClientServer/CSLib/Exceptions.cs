// Stand-in for the maker's CSLib AccessDeniedException and ConnectionPointException: the service refused access / a service end point failed.
using System;
using System.Runtime.Serialization;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    [Serializable]
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message) : base(message)
        {
        }

        public AccessDeniedException(string message, Exception inner) : base(message, inner)
        {
        }

        protected AccessDeniedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class ConnectionPointException : Exception
    {
        public ConnectionPointException(string message) : base(message)
        {
        }

        public ConnectionPointException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ConnectionPointException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
