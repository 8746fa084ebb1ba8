/*
 * Windows service wrapper that reads the global settings on construction and runs the scan
 * pipeline on a worker thread. OnStart starts Worker on a new thread. Worker initialises the
 * databases, checks the PDF-Tools and SyncFusion licences, and starts DBCache, OcrWorkingQueue and
 * the Evvitra singleton. It then blocks until the static stop event is set, either by OnStop or by
 * the StopService event of Evvitra. In console mode Main calls Worker directly, and a message box
 * replaces the wait.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Evvitra.Common;
using Velvitra.Ext;
using Velvitra.Ext.Utils;

namespace Velvitra.Evvitra
{
    /// <summary>
    /// Main Scan service.
    /// </summary>
    public class ServiceScan : ServiceBase
    {
        private Thread _workerThread = null;
        /// <summary>
        /// Static and manual-reset: once set it stays signalled, so every later WaitOne on it
        /// returns immediately.
        /// </summary>
        private static readonly ManualResetEvent _eventStop = new ManualResetEvent(false);
        private readonly object _oTimerLock = new object();
        private ServiceStatus _serviceStatus;
        private readonly GlobalSettings _settings;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Initializes a new instance of the ServiceScan class.
        /// </summary>
        public ServiceScan()
        {
            // This call is required by the Designer.
            InitializeComponent();
            _settings = new GlobalSettings();
            // Settings are read here, so ini errors surface in the constructor, which runs inside
            // the try block of Main.
            _settings.ReadSettings();
            // A missing source folder with ExitOnSourceDirError ends Worker, as OnStop does.
            Evvitra.Instance.StopService += (sender, e) => _eventStop.Set();
        }

        private void Log(string strEntry)
        {
            Log(strEntry, EventLogEntryType.Information);
        }

        private void Log(string strEntry, EventLogEntryType evtType)
        {
            Program.Log(strEntry, evtType);
        }

        protected override void OnStart(string[] args)
        {
            IntPtr handle = this.ServiceHandle;
            _serviceStatus.CurrentState = State.SERVICE_START_PENDING;
            ServiceHelper.SetServiceStatus(handle, _serviceStatus);

            // Start main thread.
            if (_workerThread == null || (_workerThread.ThreadState & ( System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0) {
                _workerThread = new Thread(this.Worker);
                _workerThread.Start();
            }

            // RUNNING is reported right after the thread starts, not after Worker finishes its
            // initialisation.
            _serviceStatus.CurrentState = State.SERVICE_RUNNING;
            ServiceHelper.SetServiceStatus(handle, _serviceStatus);
        }

        protected override void OnStop()
        {
            // Asks the control manager for one more second, covering the sleep below.
            RequestAdditionalTime(1000);

            if (_workerThread?.IsAlive ?? false)
            {
                // Worker gets one second to stop its components after the event. Abort then raises
                // ThreadAbortException in it, which Worker logs as a warning.
                _eventStop.Set();
                System.Threading.Thread.Sleep(1000);
                _workerThread.Abort();
            }

            ExitCode = 0;
        }

        /// <summary>
        /// Two try levels: the inner one handles everything from database initialisation onward.
        /// The outer catch only sees ConfigurationErrorsException from the version lookup and the
        /// first log calls.
        /// </summary>
        internal void Worker()
        {
            try
            {
                string strVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                Log("Evvitra Version " + strVersion + " wurde gestartet");
                Utils.Log("Evvitra Version " + strVersion + " wurde gestartet");
                try
                {
                    // A failed database initialisation ends Worker before any component starts.
                    if (Utils.InitDatabases(strVersion) == false)
                    {
                        Log("Evvitra wurde beendet");
                        Utils.Log("Evvitra wurde beendet");
                        return;
                    }
                    // Both licences are checked before deciding, so each invalid one is logged.
                    // Any failure skips startup but still logs the end message.
                    var fInitError = false;
                    if (!PDFToolsLicence.LicenseValid)
                    {
                        Log("Ungültige PDF-Tools Lizenz", EventLogEntryType.Error);
                        Utils.LogError("Ungültige PDF-Tools Lizenz");
                        fInitError = true;
                    }
                    if (!SyncFusionLicense.LicenseValid)
                    {
                        Log("Ungültige SyncFusion Lizenz", EventLogEntryType.Error);
                        Utils.LogError("Ungültige SyncFusion Lizenz");
                        fInitError = true;
                    }

                    if (!fInitError)
                    {
                        DBCache.Instance.Start();
                        OcrWorkingQueue.Instance.Start();
                        Evvitra.Instance.Start();

                        // _workerThread is null only on the console path, where Worker runs on the
                        // thread of Main.
                        if (_workerThread == null)
                        {
                            MessageBox.Show("Zum Beenden Knopf drücken", "Evvitra läuft");
                        }
                        else
                        {
                            _eventStop.WaitOne();
                        }

                        // Evvitra stops before the OCR queue shuts down, once the wait has ended.
                        Evvitra.Instance.Stop();
                        OcrWorkingQueue.Instance.ShutDown();
                    }

                    Log("Evvitra wurde beendet");
                    Utils.Log("Evvitra wurde beendet");
                }
                catch (ThreadAbortException)
                {
                    Log("Evvitra wurde abgebrochen", EventLogEntryType.Warning);
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    Log("SocketException: " + e.Message, EventLogEntryType.Error);
                }
                catch (RemotingException e)
                {
                    Log("RemotingException: " + e.Message, EventLogEntryType.Error);
                }
                catch (Exception e)
                {
                    Log("Exception: " + e, EventLogEntryType.Error);
                }
            }
            catch (System.Configuration.ConfigurationErrorsException e)
            {
                var strErr = new StringBuilder(e.Message);
                // The inner message is appended directly after the outer one, followed by a line
                // break.
                if (e.InnerException != null)
                    strErr.AppendLine(e.InnerException.Message);
                Log(strErr.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // Service1
            //
            CanPauseAndContinue = true;
            ServiceName = "Evvitra";
        }
        #endregion
    }
}
