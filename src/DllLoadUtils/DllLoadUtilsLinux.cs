/*
 * Loads native libraries on Linux through libdl. LoadLibrary opens a file with dlopen,
 * GetProcAddress and GetDelegate look up symbols with dlsym, and FreeLibrary closes the handle.
 * dlerror is read after calls because it reports the last failure and is reset by reading it.
 */
using System.Runtime.InteropServices;

namespace POSServer.DllLoadUtils;

public class DllLoadUtilsLinux : IDllLoadUtils
{
    private int RTLD_LOCAL = 0x0;
    private int RTLD_LAZY = 0x0001;
    private int RTLD_NOW = 0x0002;
    private int RTLD_BINDING_MASK = 0x3;
    private int RTLD_NOLOAD = 0x4;
    private int RTLD_DEEPBIND = 0x00008;
    private int RTLD_GLOBAL = 0x00100;
    private int RTLD_NODELETE = 0x01000;

    [DllImport("libdl.so.2", EntryPoint = "dlopen")]
    private static extern IntPtr dlopen(string fileName, int flags);

    [DllImport("libdl.so.2", EntryPoint = "dlsym")]
    private static extern IntPtr dlsym(IntPtr handle, string symbol);

    [DllImport("libdl.so.2", EntryPoint = "dlclose")]
    private static extern int dlclose(IntPtr handle);

    [DllImport("libdl.so.2", EntryPoint = "dlerror")]
    private static extern IntPtr dlerror();

    public IntPtr LoadLibrary(string fileName)
    {
        var ptrHandle = IntPtr.Zero;
        if (File.Exists(fileName))
        {
            // A path containing a slash makes dlopen load that exact file instead of searching
            // library directories. RTLD_NOW resolves all undefined symbols at load, so missing
            // dependencies fail here rather than at the first call.
            ptrHandle = dlopen(Path.GetFullPath(fileName), RTLD_NOW);

            var ptrErr = dlerror();
            if (ptrErr != IntPtr.Zero)
            {
                throw new Exception("dlopen: " + Marshal.PtrToStringAnsi(ptrErr));
            }

            // A zero handle with no reported error is only printed. Callers then receive
            // IntPtr.Zero, as they also do when the file does not exist.
            if (ptrHandle == IntPtr.Zero)
            {
                var strErr = Marshal.PtrToStringAnsi(dlerror());
                Console.WriteLine(@$"dlopen error > {strErr}");
            }
        }
        else
        {
            Console.WriteLine(@$"File not found '{fileName}'");
        }

        return ptrHandle;
    }

    public void FreeLibrary(IntPtr handle)
    {
        dlclose(handle);
    }

    public IntPtr GetProcAddress(IntPtr dllHandle, string name)
    {
        // Clear any previous error
        dlerror();
        
        // dlsym can return zero for a valid symbol, so success is judged by dlerror, which was
        // cleared just before the call.
        IntPtr ptrProcedure = dlsym(dllHandle, name);
        IntPtr ptrErr = dlerror();
        if (ptrErr == IntPtr.Zero)
        {
            Console.WriteLine(@$"{name} => {ptrProcedure.ToString()}");
        }
        else
        {
            throw new Exception(@$"Error load {name} => dlsym: " + Marshal.PtrToStringAnsi(ptrErr));
        }

        return ptrProcedure;
    }
    
    T IDllLoadUtils.GetDelegate<T>(IntPtr libraryHandle, string functionName)
    {
        //Load the functions from the library
        IntPtr lib = dlsym(libraryHandle, functionName);
        // Here a zero address counts as not found, and dlerror is not consulted.
        if (lib == IntPtr.Zero)
        {
            throw new Exception("Couldn't get function: " + functionName);
        }

        //Make the functions into managed delegates we can 
        return Marshal.GetDelegateForFunctionPointer(lib, typeof(T)) as T;
    }
}
