using System;
using System.Runtime.InteropServices;

using static AccessControl.KerberosNative;
namespace App.Caching
{
    /// <summary>
    /// Kerberos error(s) exception
    /// </summary>
    class KerberosException : Exception
    {
        /// <summary>
        /// Kerberos error code
        /// </summary>
        public int ErrorCode;

        /// <summary>
        /// Fetch Kerberos error message with given error code
        /// </summary>
        /// <param name="ctx">Kerberos context</param>
        /// <param name="code">Error code</param>
        /// <returns>Kerberos error message</returns>
        private static string FetchErrorMessage(IntPtr ctx, int code)
        {
            // Get error message
            IntPtr message_ptr = GetErrorMessage.Invoke(ctx, code);
            // The message is copied into a managed string before FreeErrorMessage runs, because
            // the native buffer cannot be read after it is freed.
            string message = Marshal.PtrToStringAnsi(message_ptr);

            // Free error message and return it
            FreeErrorMessage.Invoke(ctx, message_ptr);
            return message;
        }

        /// <param name="ctx">Kerberos context</param>
        /// <param name="code">Error code</param>
        public KerberosException(IntPtr ctx, int code) : base(FetchErrorMessage(ctx, code))
        {
            // FetchErrorMessage has already run in the base initializer, so ctx must still be a
            // live context when this constructor is called.
            ErrorCode = code;
        }
    }
}
