/*
 * Holds delegate fields for libkrb5 entry points, each tagged with the exported symbol name it
 * corresponds to, plus libdl and libc imports for loading shared libraries and setting environment
 * variables. The static constructor runs once, before the class is first used. It initializes the
 * .NET GSS shim, then tries libkrb5.so.3 and then libkrb5.so, stopping at the first one
 * TryLoadLibrary accepts. KerberosException calls GetErrorMessage and FreeErrorMessage as a pair
 * to turn krb5 error codes into text.
 */
using System;
using System.Runtime.InteropServices;

namespace AccessControl
{
    internal partial class KerberosNative
    {

        /// <summary>
        /// Metadata for a delegate field: a level, the exported symbol name and a weak flag. Every
        /// field in this part uses level 1 and leaves IsWeak at its default of false.
        /// </summary>
        private class KerberosFunctionAttribute : System.Attribute
        {
            public int Level;
            public string FunctionName;
            public bool IsWeak;
            public KerberosFunctionAttribute(int init, string name, bool wea = false)
            {
                Level = init;
                FunctionName = name;
                IsWeak = wea;
            }
        }
        public const int BufferSize = 120;
        private const CallingConvention NativeCallingConvention = CallingConvention.StdCall;
        private const int RtldLazy = 1;
        private const int RtldGlobal = 256;
        private const string LibDl = "libdl.so.2";
        static string[][] LibraryCandidates;
        static IntPtr[] LibraryHandles;
        /// <summary>
        /// Each delegate field below is named by its attribute after a libkrb5 symbol; calling a
        /// field that holds null throws NullReferenceException.
        /// </summary>
        [KerberosFunction(1, "krb5_get_error_message")]
        public static GetErrorMessageFn GetErrorMessage;
        /// <summary>
        /// Frees a string returned by GetErrorMessage, so callers must copy the text first, as
        /// KerberosException does with PtrToStringAnsi.
        /// </summary>
        [KerberosFunction(1, "krb5_free_error_message")]
        public static FreeProc FreeErrorMessage;
        [KerberosFunction(1, "krb5_init_context")]
        public static InitProc InitContext;
        /// <summary>
        /// Same shape as InitContext, but krb5_init_secure_context ignores environment variables
        /// such as KRB5_CONFIG.
        /// </summary>
        [KerberosFunction(1, "krb5_init_secure_context")]
        public static InitProc InitSecureContext;
        [KerberosFunction(1, "krb5_free_context")]
        public static FreeContextFn FreeContext;
        [KerberosFunction(1, "krb5_cc_new_unique")]
        public static CacheNewUniqueProc CcNewUnique;
        /// <summary>
        /// ThreeHandleFn is shared by three functions whose handle arguments mean different things,
        /// so the parameter names fit only some callers.
        /// </summary>
        [KerberosFunction(1, "krb5_cc_initialize")]
        public static ThreeHandleFn CcInitialize;
        [KerberosFunction(1, "krb5_cc_get_name")]
        public static GetNameFn CcGetName;
        [KerberosFunction(1, "krb5_cc_get_principal")]
        public static CacheGetPrincipalProc CcGetPrincipal;
        [KerberosFunction(1, "krb5_cc_store_cred")]
        public static ThreeHandleFn CcStoreCred;
        [KerberosFunction(1, "krb5_cc_close")]
        public static CloseProc CcClose;
        /// <summary>
        /// Unlike CcClose, destroy removes the cache's contents as well as releasing the handle.
        /// </summary>
        [KerberosFunction(1, "krb5_cc_destroy")]
        public static CloseProc CcDestroy;
        [KerberosFunction(1, "krb5_cc_resolve")]
        public static ResolveFn CcResolve;
        /// <summary>
        /// Shares ResolveFn with CcResolve; here the out handle is a principal, while for CcResolve
        /// it is a cache.
        /// </summary>
        [KerberosFunction(1, "krb5_parse_name")]
        public static ResolveFn ParseName;
        [KerberosFunction(1, "krb5_free_principal")]
        public static CloseProc FreePrincipal;
        /// <summary>
        /// Writes credentials into the caller's buffer; FreeCredContents releases what they point
        /// to but not the buffer itself.
        /// </summary>
        [KerberosFunction(1, "krb5_get_init_creds_password")]
        public static GetInitCredsPasswordProc GetInitCredsPassword;
        [KerberosFunction(1, "krb5_free_cred_contents")]
        public static FreeProc FreeCredContents;
        /// <summary>
        /// Options follow alloc, then setters such as SetForwardable and SetOutCcache, then
        /// FreeInitCredsOpt.
        /// </summary>
        [KerberosFunction(1, "krb5_get_init_creds_opt_alloc")]
        public static OptAllocProc GetInitCredsOptAlloc;
        [KerberosFunction(1, "krb5_get_init_creds_opt_set_forwardable")]
        public static SetForwardableFn SetForwardable;
        [KerberosFunction(1, "krb5_get_init_creds_opt_set_out_ccache")]
        public static ThreeHandleFn SetOutCcache;
        [KerberosFunction(1, "krb5_get_init_creds_opt_free")]
        public static FreeProc FreeInitCredsOpt;

        [DllImport("libdl.so.2", CharSet = CharSet.Ansi, EntryPoint = "dlopen")]
        private static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2", CharSet = CharSet.Ansi, EntryPoint = "dlsym")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        private static IntPtr OpenLibrary(string file)
        {
            // 257 is RtldLazy (1) plus RtldGlobal (256): symbols resolve on first call, and the
            // library's symbols become visible to libraries loaded later.
            return dlopen(file, 257);
        }

        [DllImport("libdl.so.2", EntryPoint = "dlclose")]
        private static extern void dlclose(IntPtr handle);

        /// <summary>
        /// The returned status is not checked by the static constructor.
        /// </summary>
        [DllImport("System.Net.Security.Native", CharSet = CharSet.Ansi, EntryPoint = "NetSecurityNative_EnsureGssInitialized")]
        private static extern int EnsureGssInitialized();

        /// <summary>
        /// A nonzero overwrite replaces an existing value; zero keeps it.
        /// </summary>
        [DllImport("libc.so.6", CharSet = CharSet.Ansi, EntryPoint = "setenv")]
        public static extern int setenv(string name, string value, int overwrite);

        static KerberosNative()
        {
            // Order matters: the versioned soname is tried before the unversioned development
            // name.
            LibraryCandidates = new string[][] { new string[] { "libkrb5.so.3" }, new string[] { "libkrb5.so" } };
            EnsureGssInitialized();
            foreach (string[] candidate in LibraryCandidates)
            {
                if (!TryLoadLibrary(candidate[0]))
                    continue;
                return;
            }
            // Thrown from a static constructor, this surfaces as TypeInitializationException, and
            // every later use of the class fails again.
            throw new Exception("Failed to attach to Kerberos libraries");
        }

        /// <summary>
        /// The int-returning delegates pass through krb5 error codes, where zero means success and
        /// other values can be given to KerberosException.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr GetErrorMessageFn(IntPtr ctx, int code);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FreeProc(IntPtr ctx, IntPtr mem);
        /// <summary>
        /// On success the new context is written to ctx and is released with FreeContext.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int InitProc(out IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int OptAllocProc(IntPtr ctx, out IntPtr opt);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CacheNewUniqueProc(IntPtr ctx, string pfx, string dir, out IntPtr cache);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CacheGetPrincipalProc(IntPtr ctx, IntPtr cache, out IntPtr principal);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CloseProc(IntPtr ctx, IntPtr cache);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int GetInitCredsPasswordProc(IntPtr ctx, IntPtr cred, IntPtr client, string pass, IntPtr prompter, IntPtr data, IntPtr start, string service, IntPtr options);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OutPtrProc(out IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int FreeContextFn(IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ResolveFn(IntPtr ctx, string name, out IntPtr principal);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ThreeHandleFn(IntPtr ctx, IntPtr cache, IntPtr cred);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr GetNameFn(IntPtr cache, IntPtr out_cache);
        /// <summary>
        /// A nonzero forwardable value requests forwardable tickets.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetForwardableFn(IntPtr opt, int forwardable);
    }
}
