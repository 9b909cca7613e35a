/*
 * Exception for service start or stop failures that carries a numeric Status, which ToString
 * places before the message.
 */
using System;
namespace App.Caching
{
	internal class ServiceStartFailureException : Exception
	{
		public int Status;

		public ServiceStartFailureException(string aa, int ab) : base(aa)
		{
			this.Status = ab;
		}

		public override string ToString()
		{
			return string.Format("ServiceStartFailureException: Status {0}, {1}", this.Status, Message);
		}
	}
}
