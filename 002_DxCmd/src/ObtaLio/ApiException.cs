using System.Runtime.InteropServices;

namespace ObtaLio
{
	partial class ApiException
	{
		static string StrError(int errorcode)
		{
			return Marshal.PtrToStringAnsi(strerror(errorcode));
		}
	}
}
