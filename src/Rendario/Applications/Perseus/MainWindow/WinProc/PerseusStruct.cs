/*
 * Lays out a project folder path inline as a fixed 256-character Unicode buffer for native
 * marshalling.
 */
using System.Runtime.InteropServices;

namespace Rendario.Applications.Perseus.MainWindow.WinProc
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PerseusStruct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ProjectFolderArgument;
    }
}
