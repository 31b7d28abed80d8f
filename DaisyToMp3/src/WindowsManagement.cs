/*
 * Shuts the computer down through WMI by calling Win32Shutdown on the operating system instances,
 * with privileges enabled first because the call needs them.
 */
using System;
using System.Management;
namespace DaisyToMp3
{
   public  static class WindowsManagement
    {
        public static void Shutdown()
        {
            ManagementBaseObject outParams = null;
                ManagementClass sysOS =
                    new ManagementClass("Win32_OperatingSystem");
                sysOS.Get();

                // Se necesitan privilegios para apagar el equipo
                sysOS.Scope.Options.EnablePrivileges = true;
                ManagementBaseObject inParams =
                    sysOS.GetMethodParameters("Win32Shutdown");



                /*  Puede ser uno de estos
                Logoff                      0
                Shutdown                    1
                Reboot                      2
                */
                inParams["Flags"] = "1";

                
                inParams["Reserved"] = "0";

                // The method is invoked on every Win32_OperatingSystem instance returned, and
                // outParams keeps only the result of the last call.
                foreach (ManagementObject manObj in sysOS.GetInstances())
                {
                    outParams =
                        manObj.InvokeMethod("Win32Shutdown",
                                       inParams, null);
                }
            }

        }
    
}
