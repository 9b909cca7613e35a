/*
 * Applies a textual Linux capability set to the calling process through libcap. The text is parsed
 * into a native capability object, installed with cap_set_proc, then released with cap_free. A
 * parse or install failure is raised as a NativeException.
 */
using System;
using System.Runtime.InteropServices;
namespace App.Caching
{
	public static class CapabilityNative
	{
		[DllImport(LibCap, EntryPoint = "cap_free", SetLastError = true)]
		public static extern int cap_free(nint caps);
		[DllImport(LibCap, EntryPoint = "cap_get_proc", SetLastError = true)]
		public static extern nint cap_get_proc();
		[DllImport(LibCap, EntryPoint = "cap_set_proc", SetLastError = true)]
		public static extern int cap_set_proc(nint caps);
		[DllImport(LibCap, EntryPoint = "cap_from_text", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern nint cap_from_text(string text);

		public static void ApplyCapabilityText(string text)
		{
			nint caps = cap_from_text(text);
			if (caps == IntPtr.Zero) throw new global::App.Caching.NativeException();
			if (cap_set_proc(caps) != 0)
			{
				// The exception is built before cap_free so it captures the error left by
				// cap_set_proc, not whatever cap_free might leave behind.
				global::App.Caching.NativeException error = new global::App.Caching.NativeException();
				cap_free(caps);
				throw error;
			}
			cap_free(caps);
		}
		private const string LibCap = "libcap.so.2";
	}
}
