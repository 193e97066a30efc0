using System;

namespace Nordetia.Windows.Tray.Services
{
    /// <summary>
    /// Used to prevent sleeping when NORDETIA running imports
    /// </summary>
    [Flags]
    public enum EXECUTION_STATE : uint
    {
        /// <summary>
        /// Flags for SetThreadExecutionState; ES_CONTINUOUS keeps the state until it is cleared.
        /// </summary>
        ES_AWAYMODE_REQUIRED = 0x00000040,
        ES_CONTINUOUS = 0x80000000,
        ES_DISPLAY_REQUIRED = 0x00000002,
        ES_SYSTEM_REQUIRED = 0x00000001
    }
}
