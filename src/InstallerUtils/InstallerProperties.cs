/*
 * Holds the state that an install run gathers and passes between steps: directories, backup and
 * restore results, upgrade flags, GL details, the campaign exe name and stats flags. Apart from
 * TimeZone and Locale, every property is a plain get/set over a field, with no validation or
 * locking. TimeZone and Locale are computed at each read. InstallationalStats reads several of
 * these values to fill its stats requests.
 */
using System;
using System.Threading;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    public class InstallerProperties
    {
        /// <summary>
        /// Directory and path strings stay null until a step sets them.
        /// </summary>
        private string installDir = null;
        private bool sdCardFileRestoreSuccess = false;
        private bool isPrevInstallationRegistryPermissionWithFullAccess = false;
        private bool dataFileRestoreSuccess = false;
        /// <summary>
        /// Defaults to true, unlike the other flags, which start false.
        /// </summary>
        private bool isLaunchAppPlayerOnInstallation = true;
        private long androidDataSize = 0;
        /// <summary>
        /// Zero is also the value ReportFailure treats as having no check results to add to
        /// failure_reason.
        /// </summary>
        private int preInstallCheckResults = 0;
        private string dataDir = null;
        private string prevVersionGameManagerDir = null;
        private string gameManagerDir = null;
        private bool isUpgradeScenario = false;
        private bool isPartialUpgrade = false;
        private bool isNewGuid = false;
        private bool isNewData = false;
        private bool isRecoverMode = false;
        /// <summary>
        /// ReportFailure uploads this file whenever an InstallerProperties object is passed.
        /// </summary>
        private string logFilePath = null;
        /// <summary>
        /// When non-empty, SendInstallEvent sends this as campaign_name; otherwise it falls back to
        /// the registry value.
        /// </summary>
        private string installerExeName = null;
        /// <summary>
        /// Defaults to true; sent as app_comm only for COMPLETED events, through ToString, so as
        /// "True" or "False".
        /// </summary>
        private bool appComm = true;
        private string backupInstallDir = null;
        private string backupDataDir = null;
        private bool isSystemInfoStatsSent = false;
        /// <summary>
        /// Has no initializer, so it starts as false.
        /// </summary>
        private bool generateID;
        /// <summary>
        /// GL fields start at 0 for the numbers and null for the strings until detection fills
        /// them.
        /// </summary>
        private int glMode = 0;
        private int glRenderMode = 0;
        private string glVendor = null;
        private string glRenderer = null;
        private string glVersion = null;
        private string backupGameManagerDir = null;
        /// <summary>
        /// Sent as upgrade_ver only when non-empty, by both SendInstallEvent and ReportFailure.
        /// </summary>
        private string upgradeVer = null;


        public string InstallDir
        {
            get { return installDir; }
            set { installDir = value; }
        }

        public bool SdCardFileRestoreSuccess
        {
            get { return sdCardFileRestoreSuccess; }
            set { sdCardFileRestoreSuccess = value; }
        }

        public bool IsPrevInstallationRegistryPermissionWithFullAccess
        {
            get { return isPrevInstallationRegistryPermissionWithFullAccess; }
            set { isPrevInstallationRegistryPermissionWithFullAccess = value; }
        }

        public bool DataFileRestoreSuccess
        {
            get { return dataFileRestoreSuccess; }
            set { dataFileRestoreSuccess = value; }
        }

        public long AndroidDataSize
        {
            get { return androidDataSize; }
            set { androidDataSize = value; }
        }

        public int PreInstallCheckResults
        {
            get { return preInstallCheckResults; }
            set { preInstallCheckResults = value; }
        }

        public string DataDir
        {
            get { return dataDir; }
            set { dataDir = value; }
        }

        public string PrevVersionGameManagerDir
        {
            get { return prevVersionGameManagerDir; }
            set { prevVersionGameManagerDir = value; }
        }

        public string GameManagerDir
        {
            get { return gameManagerDir; }
            set { gameManagerDir = value; }
        }

        public bool IsUpgradeScenario
        {
            get { return isUpgradeScenario; }
            set { isUpgradeScenario = value; }
        }

        public bool IsPartialUpgrade
        {
            get { return isPartialUpgrade; }
            set { isPartialUpgrade = value; }
        }

        /// <summary>
        /// SendInstallEvent sends this and IsNewData lowercased, while ReportFailure sends them
        /// with default casing.
        /// </summary>
        public bool IsNewGuid
        {
            get { return isNewGuid; }
            set { isNewGuid = value; }
        }
        public bool IsNewData
        {
            get { return isNewData; }
            set { isNewData = value; }
        }
        public bool IsRecoverMode
        {
            get { return isRecoverMode; }
            set { isRecoverMode = value; }
        }

        public bool IsLaunchAppPlayerOnInstallation
        {
            get { return isLaunchAppPlayerOnInstallation; }
            set { isLaunchAppPlayerOnInstallation = value; }
        }
        public string LogFilePath
        {
            get { return logFilePath; }
            set { logFilePath = value; }
        }

        public string InstallerExeName
        {
            get { return installerExeName; }
            set { installerExeName = value; }
        }                

        public string BackupInstallDir
        {
            get { return backupInstallDir; }
            set { backupInstallDir = value; }
        }
        public string BackupDataDir
        {
            get { return backupDataDir; }
            set { backupDataDir = value; }
        }
        public bool IsSystemInfoStatsSent
        {
            get { return isSystemInfoStatsSent; }
            set { isSystemInfoStatsSent = value; }
        }
        public bool GenerateID
        {
            get { return generateID; }
            set { generateID = value; }
        }
        public int GlMode
        {
            get { return glMode; }
            set { glMode = value; }
        }
        public int GlRenderMode
        {
            get { return glRenderMode; }
            set { glRenderMode = value; }
        }
        public string GlVendor
        {
            get { return glVendor; }
            set { glVendor = value; }
        }
        public string GlRenderer
        {
            get { return glRenderer; }
            set { glRenderer = value; }
        }
        public string GlVersion
        {
            get { return glVersion; }
            set { glVersion = value; }
        }
        public string BackupGameManagerDir
        {
            get { return backupGameManagerDir; }
            set { backupGameManagerDir = value; }
        }

        public string UpgradeVer
        {
            get { return upgradeVer; }
            set { upgradeVer = value; }
        }
        public bool AppComm
        {
            get { return appComm; }
            set { appComm = value; }
        }                

        /// <summary>
        /// Computed against DateTime.Now at each read: the daylight name while daylight saving is
        /// active, the standard name otherwise. It is fully qualified as System.TimeZone because
        /// this property has the same name.
        /// </summary>
        public string TimeZone
        {
            get
            {
                System.TimeZone zone = System.TimeZone.CurrentTimeZone;
                return zone.IsDaylightSavingTime(DateTime.Now) ? zone.DaylightName : zone.StandardName;
            }
        }

        /// <summary>
        /// The culture name of whichever thread reads the property, for example "en-US"; the
        /// invariant culture gives an empty string.
        /// </summary>
        public string Locale
        {
            get { return Thread.CurrentThread.CurrentCulture.Name; }
        }

        /// <summary>
        /// Enum with a single member, explicitly set to -19; other failure values are not named
        /// here.
        /// </summary>
        public enum InstallFailureCodes
        {
            COPY_HDPLUS_DRIVER_FILES_TO_INSTALL_DIR_FAILED = -19
        }
    }
}
