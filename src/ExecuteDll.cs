/*
 * Loads a native library through kernel32, binds its exported functions to managed delegates and
 * unloads it again. Callers keep the module handle and a loaded flag themselves and pass both by
 * reference, so RunDLL and StopDll always update them as a pair. CreateFunctionDelegate needs a
 * handle from a successful RunDLL.
 */
using System;

namespace NordeTo
{
    class ExecuteDll
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string lpFileName);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern System.UInt32 GetLastError();
        [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Any module the flag marks as loaded is freed first, and errors from that are swallowed,
        /// so a reload replaces the old handle instead of keeping two.
        /// </summary>
        public static void RunDLL(ref IntPtr Dllptr, string NameDll, ref bool DllIsLoaded)
        {
            // обнуление 
            if (DllIsLoaded == true)
            {
                try
                {
                    StopDll(ref Dllptr, ref DllIsLoaded);
                }
                catch
                {
                }
            }

            // Cleared before the checks so that a missing file or a failed load leaves the flag
            // false.
            DllIsLoaded = false;
            if (System.IO.File.Exists(NameDll) == false)
                throw new ArgumentException(string.Format("Не найден файл '{0}'.", NameDll));
            Dllptr = LoadLibrary(NameDll);
            if (Dllptr == IntPtr.Zero)
                throw new ArgumentException(string.Format("Ошибка загрузки dll '{0}'.", NameDll));

            DllIsLoaded = true;
        }

        /// <summary>
        /// TypeDelegate must be a delegate type matching the export's signature; both a zero
        /// address and a marshaling failure come back as ArgumentException.
        /// </summary>
        public static Delegate CreateFunctionDelegate(IntPtr Dllptr, Type TypeDelegate, string FuncName)
        {
            IntPtr fptr = GetProcAddress(Dllptr, FuncName);
            if (fptr == IntPtr.Zero)
                throw new ArgumentException(string.Format("Ошибка получения адреса функции '{0}' в dll", FuncName));

            try { return System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(fptr, TypeDelegate); }
            catch (Exception ex)
            { throw new ArgumentException(string.Format("Ошибка маршалинга адреса функции '{0}' в dll, Error # {1}.", FuncName, ex.Message)); }

        }

        public static void StopDll(ref IntPtr Dllptr, ref bool DllIsLoaded)
        {
            // Does nothing unless the flag is set, so a second call or a call before loading is
            // harmless.
            if (DllIsLoaded == true)
            {
                // The result of FreeLibrary is not checked; the handle and flag are cleared either
                // way.
                FreeLibrary(Dllptr);
                // Reset to zero and marked unloaded so the freed handle is not passed on.
                Dllptr = new IntPtr();
                DllIsLoaded = false;
            }
        }
    }

}
