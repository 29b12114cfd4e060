/*
 * Passes a project folder path between application windows through WM_COPYDATA. The sender puts
 * "-project " plus the folder in a PerseusStruct, copies it to unmanaged memory and sends it
 * synchronously. The receiver accepts a copy-data message only when its size equals that of
 * PerseusStruct, and then strips the prefix. Both sides rely on the same PerseusStruct layout.
 */
using System;
using System.Runtime.InteropServices;
using Windows = System.Windows.Forms;

namespace Maps.WinProc
{
	internal class WindowMessages
	{
		internal const int WM_COPYDATA = 0x004A;

		internal const string projectArg = "-project ";

		public static bool TryGetMessageFrom(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled, out string projectFolderPath)
		{
			projectFolderPath = string.Empty;

			var message = Windows.Message.Create(hwnd, msg, wParam, lParam);
			if (message.Msg == WM_COPYDATA)
			{
				var copyData = (COPYDATASTRUCT)message.GetLParam(typeof(COPYDATASTRUCT));

				// A size mismatch, such as data from another sender, returns false without reading
				// the payload.
				if (copyData.cbData == Marshal.SizeOf(typeof(PerseusStruct)))
				{
					var perseusStruct = (PerseusStruct)Marshal.PtrToStructure(copyData.lpData, typeof(PerseusStruct));

					// Strips the 9-character prefix where it starts the text, so "-project Folder1"
					// gives "Folder1"; any other text gives no path.
					projectFolderPath = perseusStruct.ProjectFolderArgument.StartsWith(projectArg, StringComparison.Ordinal)
						? perseusStruct.ProjectFolderArgument.Remove(0, projectArg.Length) : string.Empty;


					// Returns true only when a path remains after the prefix. handled is
					// never set here.
					if (!string.IsNullOrEmpty(projectFolderPath))
					{
						return true;
					}
				}
			}

			return false;
		}

		public static bool TrySendProjectFolderPath(IntPtr hTargetWnd, string projectFolderPath)
		{
			var structMessage = new PerseusStruct { ProjectFolderArgument = projectArg + projectFolderPath };

			// The marshaled size, which is the value the receiving side compares against.
			int size = Marshal.SizeOf(structMessage);
			IntPtr sendPtr = Marshal.AllocHGlobal(size);

			try
			{
				Marshal.StructureToPtr(structMessage, sendPtr, fDeleteOld: true);
				COPYDATASTRUCT copyData = new COPYDATASTRUCT { cbData = size, lpData = sendPtr };

				NativeMethods.SendMessage(hTargetWnd, WM_COPYDATA, IntPtr.Zero, ref copyData);

				// The import sets SetLastError, so an error reported by SendMessage shows up here,
				// and a nonzero code returns false.
				if (Marshal.GetLastWin32Error() != 0)
				{
					return false;
				}
			}
			finally
			{
				// SendMessage waits for the target window to handle the message, so the buffer is
				// freed only after the receiver has read it.
				Marshal.FreeHGlobal(sendPtr);
			}

			return true;
		}
	}
}
