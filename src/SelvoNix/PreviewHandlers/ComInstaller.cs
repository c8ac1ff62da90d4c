using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;

namespace SelvoNix.PreviewHandlers
{
    /// <summary>
    /// This class ensures that the RegAsm process completes on install or uninstall of the MSI for the installer.
    /// </summary>
    [RunInstaller(true)]
    public class ComInstaller : Installer
    {
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                // Registration runs only after base.Install succeeds. Any failure is traced and
                // rethrown, so the installer sees the install as failed.
                base.Install(stateSaver);
                RegistrationServices regSrv = new RegistrationServices();
                // SetCodeBase records the assembly's path, so COM can load it from the install
                // folder.
                if (!regSrv.RegisterAssembly(this.GetType().Assembly,
                        AssemblyRegistrationFlags.SetCodeBase))
                {
                    // Failed to register for COM.
                    throw new InstallException("Failed to register for COM interop.");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                throw;
            }
        }

        public override void Uninstall(System.Collections.IDictionary stateSaver)
        {
            // Unlike Install, failures here are not traced before the InstallException reaches the
            // installer.
            base.Uninstall(stateSaver);
            RegistrationServices regSrv = new RegistrationServices();
            if(!regSrv.UnregisterAssembly(this.GetType().Assembly))
            {
                // Failed to unregister for COM.
                throw new InstallException("Failed to unregister for COM interop.");
            }
        }
    }
}
