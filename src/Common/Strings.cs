/*
 * Gathers the names the installer shares: registry key paths opened under HKEY_LOCAL_MACHINE,
 * service and driver names, file names and relative cloud paths. The few members that compute are
 * evaluated on each use. The engine check and the folder properties query the registry through
 * Utils, and the channel URL comes from the Oem settings, so each reflects the registry or
 * settings at the moment it is read.
 */
using System.IO;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    public static class Strings
    {
        #region registry paths
        /// <summary>
        /// Each key path below is built from this root, so changing it moves them all.
        /// GMOldBasePath, and the keys Utils and Interop.UUID keep under their own literals, stay
        /// where they are.
        /// </summary>
        public const string RegBasePath = @"Software\BrilaLix";
        public const string HKLMConfigRegKeyPath = RegBasePath + @"\Config";
        public const string AndroidKeyBasePath = RegBasePath + @"\Guests\Android";
        public const string HKLMAndroidConfigRegKeyPath = AndroidKeyBasePath + @"\Config";
        public const string BlockDevice0RegKeyPath = AndroidKeyBasePath + @"\BlockDevice\0";
        public const string BlockDevice1RegKeyPath = AndroidKeyBasePath + @"\BlockDevice\1";
        public const string BlockDevice2RegKeyPath = AndroidKeyBasePath + @"\BlockDevice\2";
        public const string BlockDevice3RegKeyPath = AndroidKeyBasePath + @"\BlockDevice\3";
        public const string BlockDevice4RegKeyPath = AndroidKeyBasePath + @"\BlockDevice\4";
        public const string FrameBufferRegKeyPath = AndroidKeyBasePath + @"\FrameBuffer\0";
        public const string Network0RegKeyPath = AndroidKeyBasePath + @"\Network\0";
        public const string NetworkRedirectRegKeyPath = AndroidKeyBasePath + @"\Network\Redirect";
        public const string SharedFolder0RegKeyPath = AndroidKeyBasePath + @"\SharedFolder\0";
        public const string SharedFolder1RegKeyPath = AndroidKeyBasePath + @"\SharedFolder\1";
        public const string SharedFolder2RegKeyPath = AndroidKeyBasePath + @"\SharedFolder\2";
        public const string SharedFolder3RegKeyPath = AndroidKeyBasePath + @"\SharedFolder\3";
        public const string SharedFolder4RegKeyPath = AndroidKeyBasePath + @"\SharedFolder\4";
        public const string SharedFolder5RegKeyPath = AndroidKeyBasePath + @"\SharedFolder\5";
        public const string MonitorsRegKeyPath = RegBasePath + @"\Monitors";
        public const string LogRotatorRegKeyPath = RegBasePath + @"\LogRotator";
        public const string LogRotatorServiceRegKeyPath = LogRotatorRegKeyPath + @"\Service";
        public const string RegUpdaterPath = RegBasePath + @"\Updater";
        public const string HKLMManifestRegKeyPath = RegBasePath + @"\Manifest";
        public const string AppSyncRegKeyPath = RegBasePath + @"\AppSync";
        public const string CloudRegKey = RegBasePath + @"\Cloud";
        public const string GMBasePath = RegBasePath + @"\GameManager";
        public const string GMConfigPath = GMBasePath + @"\Config";
        // the key of a game manager installed on its own by an earlier version
        public const string GMOldBasePath = @"Software\BrilaLixGameManager";
        #endregion

        #region services and drivers
        public const string VMName = "Android";
        public const string BstHypervisorDrvName = "BstHdDrv";
        public const string BstHyperVisorDrvDisplayName = "BrilaLix Hypervisor";
        public const string BstHDPlusDrvName = "BstHdPlusDrv";
        public const string BstHDPlusDrvDisplayName = "BrilaLix Plus Hypervisor";
        public const string AndroidServiceName = "BstHdAndroidSvc";
        public const string AndroidServiceDisplayName = "BrilaLix Android Service";
        public const string AndroidPlusServiceDisplayName = "BrilaLix Android Plus Service";
        public const string BstLogRotatorServiceName = "BstHdLogRotatorSvc";
        public const string BstLogRotatorServiceDisplayName = "BrilaLix Log Rotator Service";
        public const string OldBstUpdaterServiceName = "BstHdUpdaterSvc";

        public static string GetHDAndroidServiceName(string vmName)
        {
            // For the VM named Android this gives BstHdAndroidSvc, the same as AndroidServiceName.
            return "BstHd" + vmName + "Svc";
        }

        public static string GetHDPlusAndroidServiceName(string vmName)
        {
            // For Android this gives BstHdPlusAndroidSvc.
            return "BstHdPlus" + vmName + "Svc";
        }

        public static bool IsEngineLegacy()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegBasePath))
            {
                // Legacy unless the Engine value is exactly the string plus, case included; a
                // missing key or value also counts as legacy. Utils.SetEngineRegistry writes that
                // value.
                return key == null || !"plus".Equals(key.GetValue("Engine"));
            }
        }
        #endregion

        /// <summary>
        /// The Global prefix puts the Windows mutex in the namespace shared by all sessions.
        /// Utils.IsAlreadyRunning also turns the backslash into an underscore for its lock file,
        /// Global_BrilaLixInstallerLock.lock.
        /// </summary>
        public const string InstallerLockName = @"Global\BrilaLixInstallerLock";
        public const string UpgradeNotSupported = "This version of BrilaLix cannot be upgraded. Please uninstall it and run the installer again.";
        public const string BrilalixGameManagerFolderName = "BrilalixGameManager";
        /// <summary>
        /// These two IDs are what Utils.UpgradeAndroidUserData passes to the block device tool for
        /// the data image and the SD card image.
        /// </summary>
        public const string DataVdiUUID = "ae08abb5-e40c-49a6-9eba-9a8e2fffc8b5";
        public const string SDCardVdiUUID = "56e5f09a-1e47-4598-ba9a-e58aa55c5998";
        public const string TempFileCheckName = "BrilaLixTempCheck.tmp";

        // the names BSData.PreserveAndroidUserData gives its backups in %TEMP%
        public const string TmpSparseDataBackUpName = "BST_Data.sparsefs_backup";
        public const string TmpSparseSDCardBackUpName = "BST_SDCard.sparsefs_backup";
        public const string TmpVdiData = "Data.vdi_backup";
        public const string TmpVdiSDCard = "SDCard.vdi_backup";

        /// <summary>
        /// Both are relative to the cloud base URL; Utils.GetInstallStatsUrl joins one to it with a
        /// slash, giving the base followed by /stats/installstats.
        /// </summary>
        public const string BsInstallStatsUrl = "stats/installstats";
        public const string GetCountryUrl = "api/getcountry";

        public static string ChannelsUrl
        {
            get { return Oem.Instance.CloudBaseUrl; }
        }

        #region folders of the installed product
        public static string BstAndroidDir
        {
            // The data folder is read from the registry on each use. When DataDir is missing,
            // Utils returns an empty string and this yields the relative path Android.
            get { return Path.Combine(Utils.GetDataDir(), "Android"); }
        }

        public static string GadgetDir
        {
            get { return Path.Combine(Utils.GetDataDir(), @"UserData\Gadget"); }
        }

        public static string GameManagerHomeDir
        {
            // GMAppsManager builds its JSON file paths on this, so it needs the game manager's
            // InstallDir in the registry. Without that value the result is the relative path
            // UserData\Home.
            get { return Path.Combine(Utils.GetRegistryString(GMBasePath, "InstallDir"), @"UserData\Home"); }
        }
        #endregion
    }
}
