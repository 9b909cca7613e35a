using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObtaLio
{
    internal partial class OpenSSL
    {
        // Loads libssl (libnum 1) and libcrypto (libnum 2) and binds every [FuncImport] field.
        // Returns false if a library or a non-optional symbol is missing.
        static bool BindLibraries(string ssl, string crypto)
        {
            IntPtr hcrypto, hssl;
            if (!NativeLibrary.TryLoad(crypto, out hcrypto))
                return false;
            if (!NativeLibrary.TryLoad(ssl, out hssl)) {
                NativeLibrary.Free(hcrypto);
                return false;
            }
            IntPtr[] handles = { hssl, hcrypto };
            var fields = typeof(OpenSSL).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (FieldInfo f in fields) {
                var imp = f.GetCustomAttribute<FuncImportAttribute>();
                if (imp == null) continue;
                IntPtr p;
                if (NativeLibrary.TryGetExport(handles[imp.libnum - 1], imp.name, out p))
                    f.SetValue(null, Marshal.GetDelegateForFunctionPointer(p, f.FieldType));
                else if (!imp.optional) {
                    foreach (FieldInfo g in fields)
                        if (g.GetCustomAttribute<FuncImportAttribute>() != null) g.SetValue(null, null);
                    NativeLibrary.Free(hssl);
                    NativeLibrary.Free(hcrypto);
                    return false;
                }
            }
            // OpenSSL 3 renamed it; SSL_get_peer_certificate is a macro for SSL_get1_peer_certificate there.
            if (SSL_get_peer_certificate == null)
                SSL_get_peer_certificate = SSL_get1_peer_certificate;
            ssl_libhandles = handles;
            var version = OpenSSL_version ?? SSLeay_version;
            lib_version_str = version == null ? ssl : Marshal.PtrToStringAnsi(version(OPENSSL_VERSION));
            return true;
        }
    }
}
