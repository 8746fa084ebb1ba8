/*
 * Holds a service status as seven unsigned fields laid out for native marshalling, with value
 * equality across all of them.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Data.SqlTypes;

namespace Velvitra.Ext.Utils
{
    /// <summary>
    /// Sequential layout keeps the fields in declaration order in memory, so reordering them
    /// changes the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [CLSCompliant(false)]
    public struct ServiceStatus
    {
        public uint serviceType;
        /// <summary>
        /// Kept private so callers go through CurrentState and use State values.
        /// </summary>
        private uint currentState;
        public uint controlsAccepted;
        public uint win32ExitCode;
        public uint serviceSpecificExitCode;
        public uint checkPoint;
        public uint waitHint;

        /// <summary>
        /// Casts between the raw uint and State without range checks, so unknown numbers pass
        /// through unchanged.
        /// </summary>
        public State CurrentState { get => (State)currentState; set => currentState = (uint)value; }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // Only a boxed ServiceStatus can match; every other type returns false.
            if (obj.GetType() != typeof(ServiceStatus))
                return false;
            ServiceStatus other = (ServiceStatus)obj;
            return other.serviceType == this.serviceType &&
                other.currentState == this.currentState &&
                other.controlsAccepted == this.controlsAccepted &&
                other.win32ExitCode == this.win32ExitCode &&
                other.serviceSpecificExitCode == this.serviceSpecificExitCode &&
                other.checkPoint == this.checkPoint &&
                other.waitHint == this.waitHint;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Both operators box s2 into Equals, which compares all seven fields.
        /// </summary>
        public static bool operator ==(ServiceStatus s1, ServiceStatus s2)
        {
            return s1.Equals(s2);
        }

        public static bool operator !=(ServiceStatus s1, ServiceStatus s2)
        {
            return !s1.Equals(s2);
        }
    }
}
