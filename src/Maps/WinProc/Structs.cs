/*
 * Marshalling layouts for WM_COPYDATA: a fixed 256-character Unicode project folder string, and
 * the Win32 COPYDATASTRUCT header.
 */
using System;
using System.Runtime.InteropServices;


namespace Maps.WinProc
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PerseusStruct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ProjectFolderArgument;
    };

    struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    };
}
