using System;
using System.Runtime.InteropServices;
namespace App.Caching
{
	public static class CapabilityNative
	{
		[DllImport("libcap.so.2", EntryPoint = "cap_free", SetLastError = true)]
		public static extern int cap_free(nint p0);
		[DllImport("libcap.so.2", EntryPoint = "cap_get_proc", SetLastError = true)]
		public static extern nint cap_get_proc();
		[DllImport("libcap.so.2", EntryPoint = "cap_set_proc", SetLastError = true)]
		public static extern int cap_set_proc(nint p0);
		[DllImport("libcap.so.2", EntryPoint = "cap_from_text", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern nint cap_from_text(string p0);

		public static void ApplyCapabilityText(string aa)
		{
			nint ab = cap_from_text(aa);
			if (ab == IntPtr.Zero) throw new global::App.Caching.NativeException();
			if (cap_set_proc(ab) != 0)
			{
				global::App.Caching.NativeException ae = new global::App.Caching.NativeException();
				cap_free(ab);
				throw ae;
			}
			cap_free(ab);
		}
		private const string LibCap = "libcap.so.2";
	}
}
