/*
 * Imports user32 SendMessage, which passes a COPYDATASTRUCT by reference. SetLastError lets
 * callers read the Win32 error code after the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

namespace Rendario.Applications.Perseus.MainWindow.WinProc
{
	[SuppressUnmanagedCodeSecurity]
	internal class NativeMethod
	{
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
	}
}
