/*
 * Implements the library loader on Windows with kernel32's LoadLibrary, FreeLibrary and
 * GetProcAddress. The interface methods are implemented explicitly because the private externs
 * share their names and parameter types. Each method forwards its arguments to the matching
 * kernel32 function and returns the raw result. GetDelegate wraps the resolved pointer in a
 * delegate of type T.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DllLoadUtils
{
    public class DllLoadUtilsWindows : IDllLoadUtils
    {
        #region Windows Native API
        [DllImport("kernel32")]
        private extern static IntPtr LoadLibrary(string fileName);
        [DllImport("kernel32.dll")]
        private static extern int FreeLibrary(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

        #endregion

        void IDllLoadUtils.FreeLibrary(IntPtr handle)
        {
            // The BOOL result from FreeLibrary is discarded.
            FreeLibrary(handle);
        }

        /// <summary>
        /// nint is the same type as IntPtr, so this signature matches the interface member.
        /// </summary>
        IntPtr IDllLoadUtils.GetProcAddress(nint dllHandle, string name)
        {
            return GetProcAddress(dllHandle, name);
        }

        IntPtr IDllLoadUtils.LoadLibrary(string fileName)
        {
            // Returns zero on failure, and no error text is read or logged.
            return LoadLibrary(fileName);
        }

        T IDllLoadUtils.GetDelegate<T>(IntPtr libraryHandle, string functionName) {
            // No zero check is made, so a missing export makes GetDelegateForFunctionPointer throw
            // instead of returning null.
            var symbol = GetProcAddress(libraryHandle, functionName);
            return Marshal.GetDelegateForFunctionPointer(symbol, typeof(T)) as T;
        }
    }

}
