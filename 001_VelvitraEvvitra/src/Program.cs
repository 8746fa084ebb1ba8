/*
 * Holds the entry point and the shared event log writer. The static constructor registers the
 * "Evvitra" source in the Application log before any logging. Main installs an AppDomain handler
 * for unhandled exceptions. It then either runs ServiceScan.Worker on the calling thread when the
 * first argument is "run", or hands a ServiceScan to the service control manager. _bRun decides
 * whether errors go to a message box or to the event log.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Velvitra.Evvitra
{
    static class Program
    {
        static Program()
        {
            // Source "Evvitra" in the Application log on the local machine.
            EvtLog = new EventLog("Application", ".", "Evvitra");
            // If the rights for creating or moving the source are missing, the SecurityException
            // below is ignored and EvtLog is used as already registered.
            try
            {
                if (!EventLog.SourceExists(EvtLog.Source))
                {
                    /// create source event log source
                    /// Dieser Aufruf benötigt die Rechte "Windows Event Log Source Management"
                    EventLog.CreateEventSource(EvtLog.Source, EvtLog.Log);
                }
                else if (EventLog.LogNameFromSourceName(EvtLog.Source, ".") != EvtLog.Log)
                {
                    // A source bound to a different log is deleted and re-created so that its
                    // entries land in Application.
                    EventLog.DeleteEventSource(EvtLog.Source);
                    EventLog.CreateEventSource(EvtLog.Source, EvtLog.Log);
                }
            }
            catch (SecurityException )
            {
            }
        }

        internal static EventLog EvtLog { get; }

        internal static void Log(string strEntry)
        {
            Log(strEntry, EventLogEntryType.Information);
        }

        internal static void Log(string strEntry, EventLogEntryType evtType)
        {
            // WriteEntry failures other than ArgumentException and SecurityException are dropped,
            // so those do not interrupt the caller.
            try
            {
                EvtLog.WriteEntry(strEntry, evtType);
            }
            catch (ArgumentException)
            {   // Recreate event log source and retry once
                // Exceptions from the re-creation or from the second write are not caught by the
                // sibling handlers and reach the caller.
                EventLog.DeleteEventSource(EvtLog.Source);
                EventLog.CreateEventSource(EvtLog.Source, EvtLog.Log);
                EvtLog.WriteEntry(strEntry, evtType);
            }
            catch (SecurityException)
            {
                throw;
            }
            catch( Exception )
            {
            }
        }

        /// <summary>
        /// Gibt an, dass Debug-Ausgaben erwünscht sind.
        /// </summary>
        private static bool _bRun = false;

        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        private static void InstallUnhandledExceptionHandler()
        {
            /// CurrentDomain ist ein statisches Objekt
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // A console run started with "run" shows the error in a dialog; as a service it is
            // written straight to EvtLog, without Log's retry.
            if (_bRun == true)
            {
                MessageBox.Show(e.ExceptionObject.ToString(), "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                EvtLog.WriteEntry(e.ExceptionObject.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Der Haupteinsprungpunkt für die Anwendung.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Makes Windows Forms rethrow UI-thread exceptions so they reach the AppDomain handler
            // instead of the default error dialog; this has to run before any form or message box
            // is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            InstallUnhandledExceptionHandler();

            try
            {
                // Only the exact, case-sensitive first argument "run" selects console mode.
                if ( ( args != null ) && ( args.Length > 0 ) && ( args[ 0 ] == "run" ) )
                {
                    _bRun = true;
                    // Falls das Programm mit: "ScanService.exe run" aufgerufen, debug Ausgaben erwünscht -> nicht als Dienst starten.
                    using (var scanService = new ServiceScan())
                    {
                        // The worker thread of ServiceScan is never created on this path, so
                        // Worker shows a message box and blocks until it is closed.
                        scanService.Worker();
                    }
                    return;
                }

                ServiceBase.Run(new ServiceScan());
            }
            catch (Exception e)
            {
                if (_bRun == true)
                {
                    MessageBox.Show(e.ToString(), "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    EvtLog.WriteEntry(e.ToString(), EventLogEntryType.Error);
                }
            }
        }
    }
}
