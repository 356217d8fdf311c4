/*
 * Implements the library loader on Linux through libdl's dlopen, dlsym, dlclose and dlerror.
 * LoadLibrary checks that the file exists, opens it with immediate symbol binding, and throws if
 * dlerror reports a problem. GetProcAddress clears dlerror before calling dlsym and reads it
 * afterwards, so it throws only for a lookup error and logs each resolved address. GetDelegate
 * resolves a symbol and wraps it in a delegate of type T.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;

namespace DllLoadUtils
{
    public class DllLoadUtilsLinux : IDllLoadUtils
    {
        #region Unix Native API

        /// <summary>
        /// Flag values for dlopen. Of these, only RTLD_NOW is passed.
        /// </summary>
        private int RTLD_LOCAL = 0;
        private int RTLD_LAZY = 0x0001;
        private int RTLD_NOW = 0x0002;
        private int RTLD_BINDING_MASK = 0x3;
        private int RTLD_NOLOAD = 0x4;
        private int RTLD_DEEPBIND = 0x8;
        private int RTLD_GLOBAL = 0x100;
        private int RTLD_NODELETE = 0x1000;

        /// <summary>
        /// Binds to the versioned libdl shared object name rather than an unversioned file.
        /// </summary>
        [DllImport("libdl.so.2")]
        private extern static IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private extern static IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private extern static int dlclose(IntPtr handle);

        [DllImport("libdl.so.2")]
        private extern static IntPtr dlerror();

        
        public IntPtr LoadLibrary(string fileName)
        {
            // Only an existing file path is opened. A bare library name that is not a file
            // relative to the current directory returns zero without calling dlopen.
            if(File.Exists(fileName)) 
            {
                // RTLD_NOW resolves every undefined symbol at load time, so missing dependencies
                // fail here instead of at the first call.
                IntPtr handle = dlopen(fileName, RTLD_NOW);

                // dlerror returns and clears the most recent error. A non-null value aborts with
                // an exception instead of returning a handle.
                IntPtr errPtr = dlerror();
                if (errPtr != IntPtr.Zero)
                {
                    throw new Exception("dlopen: " + Marshal.PtrToStringAnsi(errPtr));
                }
                // Reached only when dlerror returned null just above. This branch logs a second
                // dlerror read and still returns the zero handle.
                if (handle == IntPtr.Zero)
                { 
                    var errStr = Marshal.PtrToStringAnsi(dlerror());
                    Console.WriteLine("dlopen error > " + errStr);
                }
                return handle;
            } else {
                Console.WriteLine("File not found '" + fileName + "'");
                return IntPtr.Zero;
            }
        }

        public void FreeLibrary(System.IntPtr handle)
        {
            // The result of dlclose is ignored.
            dlclose(handle);
        }

        public IntPtr GetProcAddress(System.IntPtr dllHandle, string name)
        {
            // This first call clears any pending error. The check below then reflects this dlsym
            // call only, since dlsym can legitimately return null.
            dlerror();
            var res = dlsym(dllHandle, name);
            var errPtr = dlerror();
            if(errPtr == IntPtr.Zero) 
            {
                Console.WriteLine(name + " => " + res.ToString());
            } else {
                // The exception ends the whole binding pass in CBPOSLib_Delegate, where it is
                // caught.
                throw new Exception("Error load " + name + " => dlsym: " + Marshal.PtrToStringAnsi(errPtr));
            }

            return res;
        }

        /// <summary>
        /// Unlike GetProcAddress, this method detects failure by a null symbol rather than through
        /// dlerror.
        /// </summary>
        T IDllLoadUtils.GetDelegate<T>(IntPtr libraryHandle, string functionName) {
            var symbol = dlsym(libraryHandle, functionName);
            if (symbol == IntPtr.Zero) {
                throw new Exception("Couldn't get function: " + functionName);
            }
            return Marshal.GetDelegateForFunctionPointer(symbol, typeof(T)) as T;
        }
        #endregion
    }

}
