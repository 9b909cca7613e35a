using System.Runtime.InteropServices;

namespace Storage
{
    internal partial class NativeException
    {
        private static string GetErrorMessage(int errorCode)
        {
            return Marshal.PtrToStringAnsi(strerror(errorCode));
        }
    }
}
