/*
 * Signals a failed start or stop request, carrying an integer Status alongside the message.
 * ToString prints the status and message without a stack trace.
 */
using System;
namespace App.Persistence
{
    
    internal class ServiceStartFailureException : Exception
    {
        public int Status;
        public ServiceStartFailureException(string message, int status) : base(message)
        {
            this.Status = status;
        }
        public override string ToString()
        {
            return string.Format("ServiceStartFailureException: Status {0}, {1}", Status, Message);
        }
    }
}
