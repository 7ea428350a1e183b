/*
 * Registers the service at install time as an automatically started LocalSystem service named
 * IxdeNor.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IxdeNor
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
