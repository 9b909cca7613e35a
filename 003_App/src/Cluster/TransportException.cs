/*
 * Exception for transport failures that keeps its message in a public field and reports fixed
 * answers: recoverable, logged and not silent.
 */
using System;

namespace Cluster
{
    public class TransportException : Exception
    {
        public new string Message;

        public TransportException(string message) : base(message)
        {
			Message = message;
        }

        public bool IsRecoverable()
        {
            return true;
        }

        public bool IsLogged()
        {
            return true;
        }

        public bool IsSilent()
        {
            return false;
        }

        /// <summary>
        /// Returns only the message text, without the type name or stack trace that the base
        /// version adds.
        /// </summary>
        public override string ToString()
        {
            return Message;
        }
    }
}
