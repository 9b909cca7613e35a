using System;
using ObtaLio;

namespace NatTraversal
{
    public static class DtlsSupport
    {
        // DTLS is there when ObtaLio's OpenSSL bindings load and make a DTLS client context.
        public static bool IsSupported()
        {
            try
            {
                new DxComSecurityContext.Credential(null, false, true, null).Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
