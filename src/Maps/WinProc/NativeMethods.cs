/*
 * Declares the user32 functions used to send messages to other windows, enable them, bring them to
 * the foreground and show them, plus two message constants. The COPYDATASTRUCT overload of
 * SendMessage passes that struct by reference for WM_COPYDATA; the other overload takes plain
 * pointers.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Maps.WinProc
{
	[SuppressUnmanagedCodeSecurity]
	internal class NativeMethods
	{
		public static readonly uint WM_CLOSE = 0x0010;

		public static readonly int SW_SHOWMAXIMIZED = 3;

		[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

		[DllImport("user32.dll")]
		public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
	}
}
