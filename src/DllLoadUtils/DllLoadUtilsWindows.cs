/*
 * Gives the same library-loading interface on Windows by forwarding to the kernel32 functions of
 * the same names. Explicit interface members keep them apart from the extern declarations.
 */
using System.Runtime.InteropServices;

namespace POSServer.DllLoadUtils;

public class DllLoadUtilsWindows : IDllLoadUtils
{
    [DllImport("kernel32")]
    private static extern IntPtr LoadLibrary(string fileName);
    
    [DllImport("kernel32.dll")]
    private static extern int FreeLibrary(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetProcAddress(IntPtr handle, string procedureName);

    void IDllLoadUtils.FreeLibrary(IntPtr handle)
    {
        FreeLibrary(handle);
    }
    IntPtr IDllLoadUtils.GetProcAddress(IntPtr dllHandle, string name)
    {
        return GetProcAddress(dllHandle, name);
    }
    IntPtr IDllLoadUtils.LoadLibrary(string fileName)
    {
        return LoadLibrary(fileName);
    }

    T IDllLoadUtils.GetDelegate<T>(IntPtr libraryHandle, string functionName)
    {
        // A missing export yields IntPtr.Zero, which GetDelegateForFunctionPointer rejects by
        // throwing.
        var functionPointer = GetProcAddress(libraryHandle, functionName);
            
        //Make the functions into managed delegates we can 
        return Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(T)) as T;
    }
}
