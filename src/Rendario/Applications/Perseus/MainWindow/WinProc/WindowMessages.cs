using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Rendario.Applications.Perseus.MainWindow.WinProc
{
	internal class WindowMessages
	{
		/// <summary>
		/// 74 is the value of WM_COPYDATA.
		/// </summary>
		internal const int WM_COPYDATA = 74;

		/// <summary>
		/// The trailing space is part of the prefix, so the path starts right after it.
		/// </summary>
		internal const string projectArg = "-project ";

		/// <summary>
		/// Reads a project folder path sent by another instance through WM_COPYDATA. It returns
		/// true only for a payload of exactly PerseusStruct's size that starts with the prefix and has
		/// a non-empty remainder. The path stays empty whenever it returns false.
		/// </summary>
		public static bool TryGetMessageFrom(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled, out string projectFolderPath)
		{
			projectFolderPath = string.Empty;
			Message message = Message.Create(hwnd, msg, wParam, lParam);
			if (message.Msg == WindowMessages.WM_COPYDATA)
			{
				COPYDATASTRUCT copyData = (COPYDATASTRUCT)message.GetLParam(typeof(COPYDATASTRUCT));
				if (copyData.cbData == Marshal.SizeOf(typeof(PerseusStruct)))
				{
					PerseusStruct perseusStruct = (PerseusStruct)Marshal.PtrToStructure(copyData.lpData, typeof(PerseusStruct));
					// Removes the prefix from the start, where it must stand; otherwise the path stays
					// empty. For "-project C:\data", the path is "C:\data".
					projectFolderPath = perseusStruct.ProjectFolderArgument.StartsWith(WindowMessages.projectArg, StringComparison.Ordinal)
						? perseusStruct.ProjectFolderArgument.Remove(0, WindowMessages.projectArg.Length) : string.Empty;
					if (!string.IsNullOrEmpty(projectFolderPath))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Sends "-project " plus the path to a window of another instance. SendMessage blocks
		/// until the target has handled the message, so the buffer can be freed right afterwards.
		/// </summary>
		public static bool TrySendProjectFolderPath(IntPtr hTargetWnd, string projectFolderPath)
		{
			PerseusStruct perseusStruct;
			perseusStruct.ProjectFolderArgument = string.Format("{0}{1}", WindowMessages.projectArg, projectFolderPath);
			int size = Marshal.SizeOf(perseusStruct);
			// The unmanaged buffer is freed in finally, whether the send succeeds or throws.
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(perseusStruct, buffer, true);
				COPYDATASTRUCT copyData = default(COPYDATASTRUCT);
				copyData.cbData = size;
				copyData.lpData = buffer;
				NativeMethod.SendMessage(hTargetWnd, WindowMessages.WM_COPYDATA, IntPtr.Zero, ref copyData);
				// Success depends only on the last Win32 error; SendMessage's return value is
				// ignored.
				if (Marshal.GetLastWin32Error() != 0)
				{
					return false;
				}
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
			return true;
		}
	}
}
