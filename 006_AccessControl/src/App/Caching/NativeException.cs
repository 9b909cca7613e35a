/*
 * Exception for failed native calls that keeps the numeric error code in ErrorCode and builds its
 * message from it with DescribeError. The parameterless form reads the last error saved by a
 * SetLastError P/Invoke.
 */
using System;
using System.Runtime.InteropServices;
namespace App.Caching
{
	internal partial class NativeException : Exception
	{
		[DllImport("libc.so.6", EntryPoint = "strerror", CharSet = CharSet.Ansi)]
		private static extern nint strerror(int error);


		public NativeException(int error) : base(DescribeError(error))
		{
			ErrorCode = error;
		}
		public NativeException() : this(Marshal.GetLastWin32Error())
		{
		}

		public int ErrorCode;
	}
}
