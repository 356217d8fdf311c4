/*
 * Extension methods on DirectoryInfo that test whether a directory exists and, on request, create
 * it together with any missing ancestors. CreateDirectory recurses up through Parent before
 * creating the leaf. For example, creating a/b/c when only a exists first creates b and then c.
 */
using System.IO;

public static class DirectoryExtensions
{
    public static bool DirectoryExists(this DirectoryInfo directoryInfo)
    {
        // Check if the directory exists
        return directoryInfo.Exists;
    }

    public static bool DirectoryExists(this DirectoryInfo directoryInfo, bool needCreate)
    {
        // Check if the directory exists
        bool exists = directoryInfo.Exists;
        // When needCreate is false, a missing directory is simply reported as false.
        if (!exists & needCreate)
        {
            exists = directoryInfo.CreateDirectory();
        }
        return exists;
    }

    public static bool CreateDirectory(this DirectoryInfo directoryInfo)
    {
        // Check if the parent directory exists
        if (directoryInfo.Parent != null && !directoryInfo.Parent.DirectoryExists())
        {
            // Recursive call for parent directory
            if (!directoryInfo.Parent.CreateDirectory())
                return false;
        }

        try
        {
            // If the parent is marked ReadOnly, the method returns false without trying to create
            // the directory. Only IOException is wrapped with the path; other exceptions propagate
            // as thrown.
            if (directoryInfo.Parent != null &&  (File.GetAttributes(directoryInfo.Parent.FullName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                return false;

            directoryInfo.Create();
        }
        catch (IOException ex)
        {
            throw new IOException("Failed to create directory " + directoryInfo.FullName + ".", ex);
        }
        return true;
    }
}
