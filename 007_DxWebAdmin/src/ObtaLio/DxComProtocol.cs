/*
 * Defines two internal exceptions: a protocol error that carries a given message, and a
 * lost-WebSocket error that prefixes its message with fixed failure text.
 */
using System;
using System.Timers;

namespace ObtaLio
{
	internal class DxComProtocolError : Exception
	{
		public DxComProtocolError(string message)
			: base(message)
		{
		}
	}

	internal class DxComConnectionLostException : Exception
	{
		public DxComConnectionLostException() : base("WebSocket connection failure") { }

		public DxComConnectionLostException(string message) : base("WebSocket connection failure: " + message) { }

		public DxComConnectionLostException(Exception inner) : base("WebSocket connection failure", inner) { }
	}
}
