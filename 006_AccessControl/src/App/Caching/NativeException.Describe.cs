using System.Runtime.InteropServices;

namespace App.Caching
{
	internal partial class NativeException
	{
		/// <summary>The C library's text for an errno value.</summary>
		private static string DescribeError(int error) => Marshal.PtrToStringAnsi(strerror(error));
	}
}
