using System.Runtime.InteropServices;

namespace SydaFen.Services.Win32;

/// <summary>Less common Win32 calls: exact-size icon extraction.</summary>
internal static class NativeMethodsEx
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "PrivateExtractIconsW")]
    public static extern uint PrivateExtractIcons(string szFileName, int nIconIndex, int cxIcon, int cyIcon,
        IntPtr[] phicon, int[] piconid, uint nIcons, uint flags);
}
