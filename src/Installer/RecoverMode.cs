/*
 * Removes a previous installation, then reads four services' keys under the local machine services
 * tree and returns -30 if any still has a DeleteFlag of 1, otherwise 0. The uninstall runs before
 * the checks, so the flags read are those left after it.
 */
using System;
using System.Net.Sockets;
using System.Web;
using System.IO;
using System.Security.AccessControl;
using System.Management;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;

namespace BrilaLix.hyperDroid.Installer
{
    class RecoverMode
    {
        public int CleanUpPreviousInstallation()
        {
            Logger.Info("CleanUpPreviousInstallation start");

            InstallerUtils.InstallerUtils.UninstallPreviousVersion();

            // Checks stop at the first flagged service, so later services are neither read nor
            // logged.
            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstHypervisorDrvName))
                return -30;

            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstHDPlusDrvName))
                return -30;

            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.AndroidServiceName))
                return -30;

            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstLogRotatorServiceName))
                return -30;

            Logger.Info("CleanUpPreviousInstallation end");
            return 0;
        }

        private bool CheckIfServiceHasBeenMarkedForDeletion(string serviceName)
        {
            try
            {
                Logger.Info("checking for marked for deletion flag in service {0}", serviceName);
                string deletePath = @"system\CurrentControlSet\services";
                string servicePath = Path.Combine(deletePath, serviceName);
                int deleteFlag;
                // OpenSubKey returns null when the key is absent, so the GetValue call below
                // throws and the catch yields false.
                using (RegistryKey sKey = Registry.LocalMachine.OpenSubKey(servicePath))
                {
                    // A missing DeleteFlag value unboxes null to int and throws, as does a non-int
                    // value, and both end as false.
                    deleteFlag = (int)sKey.GetValue("DeleteFlag");
                }
                // Only exactly 1 counts; for example, 0 or 2 falls through to false.
                if (deleteFlag == 1)
                {
                    Logger.Info("the  service {0} has been marked for deletion, returning", serviceName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Ignore Exception, trying to check DeleteFlag for service which tells if service is marked for deletion, will get exception if service cleanly deleted , ex:{0}", ex.ToString());
            }
            return false;
        }
    }
}
