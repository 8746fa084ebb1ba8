using System;
using System.Runtime.InteropServices;

namespace Velvitra.Ext.Utils
{
    /// <summary>
    /// The states of a Windows service, as SetServiceStatus takes them.
    /// </summary>
    public enum State
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4,
        SERVICE_CONTINUE_PENDING = 5,
        SERVICE_PAUSE_PENDING = 6,
        SERVICE_PAUSED = 7,
    }

    [CLSCompliant(false)]
    public static class ServiceHelper
    {
        [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
        private static extern bool SetServiceStatusNative(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Reports the status to the Windows service manager.
        /// </summary>
        public static bool SetServiceStatus(IntPtr handle, ServiceStatus serviceStatus)
        {
            return SetServiceStatusNative(handle, ref serviceStatus);
        }
    }
}
