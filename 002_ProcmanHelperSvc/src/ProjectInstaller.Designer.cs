using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ProcmanHelperSvc
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller ProcmanServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller ProcmanServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ProcmanServiceProcessInstaller = new ServiceProcessInstaller();
            ProcmanServiceInstaller = new ServiceInstaller();
            // 
            // ProcmanServiceProcessInstaller
            // 
            ProcmanServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            ProcmanServiceProcessInstaller.Password = null;
            ProcmanServiceProcessInstaller.Username = null;
            // 
            // ProcmanServiceInstaller
            // 
            ProcmanServiceInstaller.Description = "Controls the execution of Procman";
            ProcmanServiceInstaller.DisplayName = "RTC360 Procman Helper Service";
            ProcmanServiceInstaller.ServiceName = "ProcmanHelper";
            ProcmanServiceInstaller.ServicesDependedOn = new string[] { "EFIService", "volume", "uwfvol", "FileInfo", "Filetrace" };
            ProcmanServiceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            Installers.AddRange(new System.Configuration.Install.Installer[] {
            ProcmanServiceProcessInstaller,
            ProcmanServiceInstaller});

        }
    }
}
