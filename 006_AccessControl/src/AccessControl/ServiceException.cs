/*
 * Base exception for service failures; it carries only the message.
 */
using System;

namespace AccessControl
{
    public class ServiceException : Exception
    {
        public ServiceException(string A)
            : base(A)
        {
        }
    }
}
