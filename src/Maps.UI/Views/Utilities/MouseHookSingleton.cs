using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace Maps.UI.Views.Utilities
{
    public static class MouseHookSingleton
    {
        public static GlobalMouseHook MouseHook { get; } = new GlobalMouseHook();
    }

    public class GlobalMouseEventArgs : EventArgs
    {
        public GlobalMouseEventArgs(MouseButton button, Point screenPosition)
        {
            Button = button;
            ScreenPosition = screenPosition;
        }

        public MouseButton Button { get; }
        public Point ScreenPosition { get; }
    }

    /// <summary>A low-level (WH_MOUSE_LL) mouse hook on the desktop; MouseDown comes on the thread that called SetHook.</summary>
    public class GlobalMouseHook
    {
        /// <summary>
        /// Held in a field so the delegate is not collected while the native hook still calls it.
        /// </summary>
        private readonly HookProc proc;
        private IntPtr hook;

        public GlobalMouseHook()
        {
            proc = Callback;
        }

        public event EventHandler<GlobalMouseEventArgs> MouseDown;

        public void SetHook()
        {
            if (hook == IntPtr.Zero)
            {
                // 14 is WH_MOUSE_LL; thread 0 hooks all desktop threads. Calls arrive on this
                // thread, which must keep pumping messages. Repeated calls install only one hook.
                hook = SetWindowsHookEx(14, proc, GetModuleHandle(null), 0);
            }
        }

        private IntPtr Callback(int code, IntPtr message, IntPtr data)
        {
            // WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_MBUTTONDOWN
            var button = (int)message == 0x201 ? MouseButton.Left : (int)message == 0x204 ? MouseButton.Right
                : (int)message == 0x207 ? MouseButton.Middle : (MouseButton?)null;
            // A negative code must be passed on without being processed.
            if (code >= 0 && button.HasValue)
            {
                var point = Marshal.PtrToStructure<Pt>(data);
                MouseDown?.Invoke(this, new GlobalMouseEventArgs(button.Value, new Point(point.X, point.Y)));
            }

            // Always forwarded, so other hooks and applications still receive the click.
            return CallNextHookEx(hook, code, message, data);
        }

        private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

        /// <summary>The position at the start of MSLLHOOKSTRUCT.</summary>
        private struct Pt
        {
            /// <summary>
            /// Two 32-bit ints in the same layout as the screen point at the start of the native
            /// struct.
            /// </summary>
            public int X, Y;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);
    }
}
