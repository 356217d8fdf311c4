namespace POSServer.DllLoadUtils;

// Loads a native library and finds its functions (DllLoadUtilsLinux, DllLoadUtilsWindows).
public interface IDllLoadUtils
{
    IntPtr LoadLibrary(string fileName);

    void FreeLibrary(IntPtr handle);

    IntPtr GetProcAddress(IntPtr dllHandle, string name);

    /// <summary>
    /// Returns the named function of a loaded library as a delegate of type T.
    /// </summary>
    T GetDelegate<T>(IntPtr libraryHandle, string functionName) where T : class;
}
