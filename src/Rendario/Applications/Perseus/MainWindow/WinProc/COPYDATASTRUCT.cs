/*
 * Mirrors the Win32 COPYDATASTRUCT that carries a data block with WM_COPYDATA.
 */
using System;

namespace Rendario.Applications.Perseus.MainWindow.WinProc
{
    struct COPYDATASTRUCT  
    {   
     public IntPtr dwData;
     public int cbData;   
     public IntPtr lpData;  
    }
}
