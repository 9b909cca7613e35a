using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Storage {
    internal partial class DmNative {
        /// <summary>
        /// Loads <paramref name="library"/> and binds every [DmFunction] field to its export.
        /// Returns false, leaving nothing bound, when the library or a required export is missing.
        /// </summary>
        private static bool Attach(string library) {
            IntPtr handle = OpenLibrary(library);
            if (handle == IntPtr.Zero)
                return false;

            FieldInfo[] fields = typeof(DmNative).GetFields(BindingFlags.Public | BindingFlags.Static);
            Delegate[] bound = new Delegate[fields.Length];
            for (int index = 0; index < fields.Length; index++) {
                DmFunctionAttribute function = fields[index].GetCustomAttribute<DmFunctionAttribute>();
                if (function == null)
                    continue;

                IntPtr symbol = dlsym(handle, function.FunctionName);
                if (symbol != IntPtr.Zero)
                    bound[index] = Marshal.GetDelegateForFunctionPointer(symbol, fields[index].FieldType);
                else if (!function.Optional) {
                    dlclose(handle);
                    return false;
                }
            }

            for (int index = 0; index < fields.Length; index++) {
                if (bound[index] != null)
                    fields[index].SetValue(null, bound[index]);
            }

            libraryHandle = handle;
            return true;
        }
    }
}
