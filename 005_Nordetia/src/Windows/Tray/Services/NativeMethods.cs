/*
 * Binds kernel32's SetThreadExecutionState so PlatformServices can keep the system and display
 * awake and later release that hold.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Nordetia.Windows.Tray.Services
{
    public class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);
    }
}
