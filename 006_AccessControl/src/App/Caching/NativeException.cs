using System;
using System.Runtime.InteropServices;
namespace App.Caching
{
	internal partial class NativeException : Exception
	{
		[DllImport("libc.so.6", EntryPoint = "strerror", CharSet = CharSet.Ansi)]
		private static extern nint strerror(int p0);


		public NativeException(int aa) : base(DescribeError(aa))
		{
			ErrorCode = aa;
		}
		public NativeException() : this(Marshal.GetLastWin32Error())
		{
		}

		public int ErrorCode;
	}
}
