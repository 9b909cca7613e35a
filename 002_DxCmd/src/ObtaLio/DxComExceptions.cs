/*
 * Exception types for the DxCom code; the AES cipher's Decrypt throws DxComProtocolError when an
 * inbound payload is no longer than its four-byte salt.
 */
using System;

namespace ObtaLio
{
	public class DxComProtocolError : Exception {
		public DxComProtocolError(string message) : base(message) {}
	};

	public class DxComMissingCryptographicKeyError : Exception {
		public DxComMissingCryptographicKeyError() {}
	};

	public class DxComConnectionLostException : Exception {
		public DxComConnectionLostException()
			: base("Socket unexpectedly closed") {}

		/// <summary>
		/// Each constructor starts the message with the same closed-socket text; this one appends
		/// the caller's detail after a colon.
		/// </summary>
		public DxComConnectionLostException(string message)
			: base("Socket unexpectedly closed: " + message) {}

		public DxComConnectionLostException(Exception inner)
			: base("Socket unexpectedly closed", inner) {}
	}

	class MembershipChangedException : Exception {
		public MembershipChangedException() {}
	}
}
