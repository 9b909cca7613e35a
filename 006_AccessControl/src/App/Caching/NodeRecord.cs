/*
 * A plain data holder whose fields are all public; the constructor leaves them null, false or
 * zero.
 */
using System;

namespace App.Caching {
	public class NodeRecord {
		public string Title;
		public string[] Aliases;
		public bool Locked;
		public ulong Version;
		public ulong Checksum;
		public ulong Offset;
		public ulong Length;
		public uint Mode;
		public Int32 Retries;
		public Int32 Timeout;

		public NodeRecord() {
		}
	}
}
