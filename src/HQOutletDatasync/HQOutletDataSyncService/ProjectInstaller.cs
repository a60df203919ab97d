/*
 * Registers the service installers built in InitializeComponent when the assembly is installed.
 */
using System.Configuration.Install;

namespace Calleria.HQOutletDataSyncService
{
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
