using System.Configuration.Install;
using System.ServiceProcess;

namespace Velvitra.Evvitra
{
    /// <summary>
    /// RunInstaller(true) lets installutil find this class and register the service using the
    /// installers added in InitializeComponent.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Initializes a new instance of the ProjectInstaller class.
        /// </summary>
        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        #region Component Designer generated code
        
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Runs as LocalSystem, so no account credentials are stored, which is why Username and
        /// Password stay null.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstallerMain;
        private System.ServiceProcess.ServiceInstaller serviceInstallerMain;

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
        
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstallerMain = new ServiceProcessInstaller();
            this.serviceInstallerMain = new ServiceInstaller();
            //
            // serviceProcessInstallerMain
            //
            this.serviceProcessInstallerMain.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstallerMain.Password = null;
            this.serviceProcessInstallerMain.Username = null;
            //
            // serviceInstallerMain
            //
            this.serviceInstallerMain.DisplayName = "Ralmevo Evvitra";
            this.serviceInstallerMain.ServiceName = "Evvitra";
            this.serviceInstallerMain.StartType = ServiceStartMode.Automatic;
            //
            // ProjectInstaller
            //
            this.Installers.AddRange
                (new Installer[] {
                    this.serviceProcessInstallerMain,
                    this.serviceInstallerMain}
                );
        }
        
        #endregion
    }
}
