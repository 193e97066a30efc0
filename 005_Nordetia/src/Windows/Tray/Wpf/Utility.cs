/*
 * Tells whether the foreground window belongs to this process. GetForegroundWindow supplies the
 * active window handle, and GetWindowThreadProcessId supplies the id of the process that owns it,
 * which is compared with the current process id. Any failure yields false.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Nordetia.Windows.Tray.Wpf
{
    public static class Utility
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

        public static bool ApplicationIsFocused()
        {
            try
            {
                var activeHandle = GetForegroundWindow();
                // A zero handle means no window is active at the moment, so focus cannot be ours.
                if (activeHandle == IntPtr.Zero)
                {
                    return false; // No window is currently activated
                }

                var currentProcessId = Process.GetCurrentProcess().Id;
                int activeProcessId;
                // The returned thread id is ignored; only the process id in the out parameter is
                // used.
                GetWindowThreadProcessId(activeHandle, out activeProcessId);

                return currentProcessId == activeProcessId;
            }
            catch (Exception e)
            {
                // Exceptions are written to the console and the method falls through to return
                // false.
                Console.WriteLine(e);
            }

            return false;
        }
    }
}
