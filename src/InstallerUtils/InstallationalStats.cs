/*
 * Reports install outcomes to a stats endpoint. SendInstallEvent builds a form dictionary from
 * user data, the guid, optional InstallerProperties values, a campaign name and the install type,
 * then posts it, logging rather than throwing on a failed post. The SentInstallEventAsync
 * overloads run it on a new thread. ReportFailure builds a similar dictionary with a failure
 * reason and uploads it together with the installer log file.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

using BrilaLix.hyperDroid.Common;
using System.Threading;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    internal class InstallationalStats
    {
        #region Public Methods
        /// <summary>
        /// Overloads without properties send no optional fields, so the campaign name can then come
        /// only from the registry.
        /// </summary>
        public static void SentInstallEventAsync(string type, string status)
        {
            SentInstallEventAsync(type, status, null);
        }
        public static void SentInstallEventAsync(string type, string status, InstallerProperties installerProperties)
        {
            // A new Thread is a foreground thread by default, so the process keeps running until
            // the post finishes; the caller gets neither a result nor any exception.
            Thread t = new Thread(() =>
                {
                    Logger.Info("Starting sendInstallevent in separate Thread");
                    SendInstallEvent(type, status, installerProperties);
                }
            );
            t.Start();
        }
        public static void SendInstallEvent(string type, string status)
        {
            SendInstallEvent(type, status, null);
        }

        public static void SendInstallEvent(string type, string status, InstallerProperties installerProperties)
        {
            // Dictionary.Add throws on a repeated key, so each key is added at most once; the two
            // campaign_name branches below exclude each other.
            Dictionary<string, string> p = Utils.GetUserData();
            p.Add("install_status", status);
            p.Add("guid", Utils.GetUserGUID());
            if (installerProperties != null)
            {
                // Lowercased so the booleans go out as "true" or "false".
                p.Add("is_new_guid", installerProperties.IsNewGuid.ToString().ToLower());
                p.Add("is_new_data", installerProperties.IsNewData.ToString().ToLower());
                if (!string.IsNullOrEmpty(installerProperties.UpgradeVer))
                {
                    p.Add("upgrade_ver", installerProperties.UpgradeVer);
                }

                p.Add("timezone", installerProperties.TimeZone);
                p.Add("locale", installerProperties.Locale);
                // app_comm is sent only when the status text equals the name of
                // InstallStatus.COMPLETED.
                if (status.Equals(InstallStatus.COMPLETED.ToString()))
                {
                    p.Add("app_comm", installerProperties.AppComm.ToString());
                }
                if (!string.IsNullOrEmpty(installerProperties.InstallerExeName))
                {
                    p.Add("campaign_name", installerProperties.InstallerExeName);
                }
            }
            // Falls back to the CampaignName value under the HKLM config key when no exe name is
            // known; a missing key or value leaves campaign_name out.
            if (installerProperties == null || string.IsNullOrEmpty(installerProperties.InstallerExeName))
            {
                using (RegistryKey bsKey = Registry.LocalMachine.OpenSubKey(Strings.HKLMConfigRegKeyPath))
                {
                    if (bsKey != null)
                    {
                        object campaign = bsKey.GetValue("CampaignName");
                        if (campaign != null)
                        {
                            p.Add("campaign_name", (string)campaign);
                        }
                    }
                }
            }
            // The enum name of TI_INSTALL is sent as "ti-install"; any other type is sent as
            // given.
            if (type.Equals(InstallType.TI_INSTALL.ToString()))
            {
                type = "ti-install";
            }
            p.Add("install_type", type);
            // The OEM check ignores case, so "GameManager" and "gamemanager" both add
            // is_gamemanager.
            if(Oem.Instance.OEM.Equals("gamemanager", StringComparison.OrdinalIgnoreCase))
            {
                p.Add("is_gamemanager", "true");
            }
            Logger.Info("Sending {0} {1} stats", type, status);
            // Post failures are caught and logged, and the "Sent" line below is logged either way,
            // so it does not prove delivery.
            try
            {
                string installStatsUrl = Strings.ChannelsUrl + "/" + Strings.BsInstallStatsUrl;
                HTTP.Client.Post(installStatsUrl, p, null, false, 10000);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to send install event: " + e.Message);
            }
            Logger.Info("Sent {0} {1} stats", type, status);
        }

        /// <summary>
        /// Runs synchronously. Unlike SendInstallEvent, it sends the booleans with default casing
        /// ("True" or "False"), and it adds install_type from InstallerUtils.GetInstallType only
        /// when properties are given.
        /// </summary>
        public static void ReportFailure(int retCode,InstallerProperties installerProperties)
        {
            Dictionary<string, string> p = Utils.GetUserData();
            p.Add("install_status", InstallStatus.FAILED.ToString());
            p.Add("guid", Utils.GetUserGUID());
            if (installerProperties != null)
            {
                p.Add("is_new_guid", installerProperties.IsNewGuid.ToString());
                p.Add("is_new_data", installerProperties.IsNewData.ToString());
                if (!string.IsNullOrEmpty(installerProperties.UpgradeVer))
                {
                    p.Add("upgrade_ver", installerProperties.UpgradeVer);
                }
                string installTypeStr = InstallerUtils.GetInstallType(installerProperties);
                p.Add("install_type", installTypeStr);
            }
            Logger.Info("the value of failure return code is {0}", retCode.ToString());
            // Example: retCode -19 with PreInstallCheckResults 4 gives "-19 , 4"; a zero check
            // result or null properties gives "-19".
            if (installerProperties != null && installerProperties.PreInstallCheckResults != 0)
            {
                p.Add("failure_reason", string.Format("{0} , {1}", retCode, installerProperties.PreInstallCheckResults));
            }
            else
            {
                p.Add("failure_reason", retCode.ToString());
            }
            string response;
            try
            {
                // The attached file is the properties' LogFilePath whenever properties are given,
                // even if that path is null; only null properties use
                // InstallerUtils.GetInstallerLogPath.
                response = HTTP.Client.HTTPGaeFileUploader(Utils.GetInstallStatsUrl(), p, null, installerProperties != null ? installerProperties.LogFilePath : InstallerUtils.GetInstallerLogPath(), "text/plain", false);
                Logger.Info("HTTPGaeFileUploader response: " + response);
            }
            catch (Exception ex)
            {
                Logger.Info("Exception when trying to report install failure");
                Logger.Info(ex.ToString());
            }
        }

        #endregion
    }
}
