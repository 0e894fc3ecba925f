/*
 * Creates the shell's link COM object for each call, loads the .lnk into it through IPersistFile,
 * then reads the stored path and arguments through IShellLinkW; nothing is shared between calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace SydaFen.Services.Win32;

/// <summary>
/// Reads a .lnk file's target and arguments through the shell's own link object (IShellLinkW),
/// without resolving or touching the target. Any failure gives empty strings, so callers can fall
/// back to another reader.
/// </summary>
internal static class ShellLinkHelper
{
    /// <summary>
    /// Buffer length in UTF-16 characters for both strings; the capacity is passed to the shell as
    /// the buffer size.
    /// </summary>
    private const int MaxPath = 1024;

    public static (string target, string args) Resolve(string lnkPath)
    {
        // Null or empty input gets the same empty pair as a failed load, and no COM object is
        // created.
        if (string.IsNullOrEmpty(lnkPath)) return (string.Empty, string.Empty);
        object? link = null;
        try
        {
            link = new ShellLink();
            ((IPersistFile)link).Load(lnkPath, 0); // STGM_READ
            var shellLink = (IShellLinkW)link;
            var target = new StringBuilder(MaxPath);
            // A null find-data pointer means only the path string is written back.
            shellLink.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            var args = new StringBuilder(MaxPath);
            shellLink.GetArguments(args, args.Capacity);
            return (target.ToString(), args.ToString());
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
        finally
        {
            // Releases the runtime wrapper on every path, including the failure return, so the
            // shell object is not left waiting for finalization.
            if (link != null) Marshal.ReleaseComObject(link);
        }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// Calls go by vtable slot, so these members must keep the native interface's order; the
        /// unused setters hold their slots and nothing may be inserted or reordered before
        /// GetArguments.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
    }
}
