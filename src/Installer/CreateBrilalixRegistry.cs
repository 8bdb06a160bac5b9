/*
 * Writes the installer's machine-wide settings for an Android guest into HKEY_LOCAL_MACHINE, then
 * adds a per-user autorun entry and a shell open handler for APK files. The constructor keeps an
 * InstallerProperties instance, which SetAutorunReg and SetApkHandlerOpenWithRegistry read.
 * CreateRegistry reads the instance passed to it instead. CreateRegistry runs in a fixed order:
 * base paths and version, sync and config keys, the kernel boot string, block devices, display,
 * network, shared folders, log rotation and updater keys. It ends by granting full access on the
 * subkeys. SetLatLongInRegistry is called from it to replace the blank GPS values with a looked-up
 * location.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.AccessControl;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;

namespace BrilaLix.hyperDroid.Installer
{
    class CreateBrilalixRegistry
    {
        #region declarations
        /// <summary>
        /// Shell folder ids passed to InstallerUtils.GetFolderPath for the all-users Documents and
        /// Pictures folders, which become shared folders 4 and 2.
        /// </summary>
        const int CSIDL_COMMON_DOCUMENTS = 0x002e;
        const int CSIDL_COMMON_PICTURES = 0x0036;

        /// <summary>
        /// Set only by the constructor; read by SetAutorunReg and SetApkHandlerOpenWithRegistry,
        /// not by CreateRegistry, which uses its own parameter.
        /// </summary>
        InstallerProperties installerProperties;

        /// <summary>
        /// Native probe from HD-CpuInfo.dll; if the DLL or entry point cannot be loaded, the call
        /// throws when CreateRegistry reaches it, and CreateRegistry then returns false.
        /// </summary>
        [DllImport("HD-CpuInfo.dll", EntryPoint = "GetAmdInfo")]
        static extern int GetAmdInfo();
        #endregion

        #region constructor
        public CreateBrilalixRegistry(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }
        #endregion
        /// <summary>
        /// Returns true only if every key is written and access is granted. Any exception is logged
        /// and gives false, but keys written before the failure are not rolled back. CreateSubKey
        /// opens existing keys too, so rerunning overwrites values in place.
        /// </summary>
        public bool CreateRegistry(InstallerProperties installerProperties)
        {
            try
            {
                // Read once and reused, both as USER_GUID and as the GUID= token in the boot
                // string, so the two always agree.
                string userGuid = Utils.GetUserGUID();
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath))
                {
                    // Path.Combine with "Logs\" keeps the trailing separator, so LogDir is stored
                    // as DataDir\Logs\.
                    string logDir = Path.Combine(installerProperties.DataDir, @"Logs\");
                    // Parent of DataDir, e.g. C:\Data\Engine gives C:\Data; a DataDir ending in a
                    // separator would instead yield DataDir itself.
                    string userDefinedDir = Directory.GetParent(installerProperties.DataDir).ToString();
           
                    // Splitting gives {"2","5","61","6287"}; each part is parsed into the four
                    // DWORD version fields below, so this literal must stay four dot-separated
                    // integers or int.Parse or values[3] throws.
                    string[] values = "2.5.61.6287".Split('.');

                    // A backslash is appended to both directories, so readers of InstallDir and
                    // DataDir get a path ending in a separator.
                    key.SetValue("InstallDir", installerProperties.InstallDir + @"\");
                    key.SetValue("DataDir", installerProperties.DataDir + @"\");
                    key.SetValue("UserDefinedDir", userDefinedDir);
                    key.SetValue("LogDir", logDir);
                    key.SetValue("InstallPlatform", "Desktop");
                    key.SetValue("Version", "2.5.61.6287");
                    key.SetValue("VersionMajor", int.Parse(values[0]), RegistryValueKind.DWord);
                    key.SetValue("VersionMinor", int.Parse(values[1]), RegistryValueKind.DWord);
                    key.SetValue("VersionPatch", int.Parse(values[2]), RegistryValueKind.DWord);
                    key.SetValue("VersionBuild", int.Parse(values[3]), RegistryValueKind.DWord);
                    key.SetValue("InstallType", "full");
                    key.SetValue("USER_GUID", userGuid);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.AppSyncRegKeyPath))
                {
                    key.SetValue("Enabled", 1, RegistryValueKind.DWord);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.CloudRegKey))
                {
                    key.SetValue("Host", "https://cloud-sync.example");
                    key.SetValue("Host2", "https://203.0.113.23");
                    key.SetValue("SyncIntervalSecs", 60, RegistryValueKind.DWord);
                    key.SetValue("CCPinCheckSecs", 5, RegistryValueKind.DWord);
                }

                // The game manager install path is written only for OEMs flagged with game manager
                // data; the GM config key below is written for every OEM.
                if (Oem.Instance.IsOemWithGameManagerData)
                {
                    Logger.Info("creating gamemanager directory");
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.GMBasePath))
                    {
                        key.SetValue("InstallDir", Path.Combine(installerProperties.DataDir, "BrilalixGameManager"));
                    }
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.GMConfigPath))
                {
                    key.SetValue("UseScaling", 0);
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.HKLMConfigRegKeyPath))
                {
                    key.SetValue("AgentServerPort", 2861, RegistryValueKind.DWord);
                    key.SetValue("OEM", Oem.Instance.OEM);
                    key.SetValue("SystemInfoStats2", 1);
                    // CampaignName is skipped for a null or empty installer name, leaving any
                    // value from an earlier install untouched.
                    if (!string.IsNullOrEmpty(installerProperties.InstallerExeName))
                        key.SetValue("CampaignName", installerProperties.InstallerExeName);
                }
                
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.AndroidKeyBasePath))
                {
                    //BootParameters value.
                    string bootParam = "ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 SDCARD=/dev/sdc1 PREBUNDLEDAPPSFS=/dev/sdd1 armApps=true HOST=WIN bstandroidport=9999 GlMode=1";
                    // The boot string is assembled from space-separated key=value tokens. The base
                    // literal maps sda1 to sdd1 to the root, data, SD card and prebundled roles,
                    // matching the four block device keys written later.
                    string armSwitch = "true";
                    string version = "2.5.61.6287";
                    string oem = Oem.Instance.OEM;
                    string lang = System.Globalization.CultureInfo.CurrentCulture.Name;
                    string pcd = "";
                    // pcd is "upgrade" only in an upgrade scenario and empty otherwise; together
                    // with the culture name it is the input to GetCodesAndCountryInfo.
                    if (installerProperties.IsUpgradeScenario)
                        pcd = "upgrade";
                    string pCode, caCode, country, caSelector, noDroidG;
                    Utils.GetCodesAndCountryInfo(out caCode, out pCode, out country,
                                                                out caSelector, out noDroidG,
                                                                lang, pcd);

                    string dns = Oem.Instance.DNSValue;

                    // Appends eleven tokens to the base string, e.g. "... armSwitch=true
                    // VERSION=2.5.61.6287 OEM=<oem> LANG=en-US ..." ending with GUID=<userGuid>. A
                    // value containing a space would split into extra tokens.
                    bootParam = String.Format("{0} armSwitch={1} VERSION={2} OEM={3} LANG={4} country={5} caCode={6} pcode={7} OEMFEATURES={8} DNS2={9} GUID={10}", bootParam, armSwitch, version, oem, lang, country, caCode, pCode, Oem.Instance.AndroidFeatureBits, dns, userGuid);
                    // caSelector and noDroidG must be non-null; a null here throws and the outer
                    // catch makes CreateRegistry return false.
                    if (!caSelector.Equals(""))
                    {
                        Logger.Info("caSelector value present, appending in bootparams");
                        bootParam = String.Format("{0} caSelector={1}", bootParam, caSelector);
                    }

                    if (!noDroidG.Equals(""))
                    {
                        Logger.Info("noDroidG value present, appending in bootparams");
                        bootParam = String.Format("{0} noChangesDroidG={1}", bootParam, noDroidG);
                    }

                    bootParam = string.Format("{0} appsfeatures={1}", bootParam, Oem.Instance.AppsOEMFeaturesBits);

                    // A return of 0 appends amd=1; any other value appends amd=0.
                    int isAmd = GetAmdInfo();
                    if (isAmd == 0)
                    {
                        bootParam = String.Format("{0} amd=1", bootParam);
                    }
                    else
                    {
                        bootParam = String.Format("{0} amd=0", bootParam);
                    }
                    bootParam = String.Format("{0} nosmap nosmep", bootParam);

                    // The UPGRADE=/dev/sde1 token and block device 4 (sde1) below are gated on the
                    // same IsPartialUpgrade flag, so the boot string names sde1 only when that
                    // device key exists.
                    if (installerProperties.IsPartialUpgrade)
                    {
                        bootParam = String.Format("{0} UPGRADE=/dev/sde1", bootParam);
                    }

                    // DPI is appended only for a non-empty CustomDPI; otherwise the guest gets no
                    // DPI token at all.
                    if (!String.IsNullOrEmpty(Oem.Instance.CustomDPI))
                    {
                        bootParam = String.Format("{0} DPI={1}", bootParam, Oem.Instance.CustomDPI);
                    }

                    bootParam = String.Format("{0} GlTransport=3", bootParam);

                    string initRdPath = Path.Combine(installerProperties.DataDir, @"Android\initrd.img");
                    string kernelElfPath = Path.Combine(installerProperties.DataDir, @"Android\kernel.elf");

                    key.SetValue("BootParameters", bootParam);
                    // Memory comes from Utils.GetAndroidVMMemory; the kernel and initrd paths
                    // point at DataDir\Android, the same folder as the .vdi disks below.
                    key.SetValue("Memory", Utils.GetAndroidVMMemory());
                    key.SetValue("Kernel", kernelElfPath);
                    key.SetValue("Initrd", initRdPath);
                    key.SetValue("DisableRobustness", 1, RegistryValueKind.DWord);
                    key.SetValue("VirtType", "legacy");
                }

                // Four block devices are always written; each Name matches a /dev/sdX1 name in the
                // boot string, and each Path is a disk image under DataDir\Android.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.BlockDevice0RegKeyPath))
                {
                    key.SetValue("Name", "sda1");
                    key.SetValue("Path", Path.Combine(installerProperties.DataDir, @"Android\Root.vdi"));
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.BlockDevice1RegKeyPath))
                {
                    key.SetValue("Name", "sdb1");
                    key.SetValue("Path", Path.Combine(installerProperties.DataDir, @"Android\Data.vdi"));
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.BlockDevice2RegKeyPath))
                {
                    key.SetValue("Name", "sdc1");
                    key.SetValue("Path", Path.Combine(installerProperties.DataDir, @"Android\SDCard.vdi"));
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.BlockDevice3RegKeyPath))
                {
                    key.SetValue("Name", "sdd1");
                    key.SetValue("Path", Path.Combine(installerProperties.DataDir, @"Android\Prebundled.vdi"));
                }
                if (installerProperties.IsPartialUpgrade)
                {
                    Logger.Info("Making partial upgrade block device 4");
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.BlockDevice4RegKeyPath))
                    {
                        // Unlike the other disks, the upgrade image is placed under
                        // Strings.BstAndroidDir, not DataDir.
                        string updatePath = Path.Combine(Strings.BstAndroidDir, "Update.vdi");
                        key.SetValue("Name", "sde1");
                        key.SetValue("Path", updatePath);
                    }
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.HKLMAndroidConfigRegKeyPath))
                {
                    UInt32 lowFeatures, highFeatures;
                    // WindowsOEMFeatures comes back as two UInt32 parts, stored as the Features
                    // and FeaturesHigh DWORDs.
                    Features.GetHighLowFeatures(Oem.Instance.WindowsOEMFeatures, out highFeatures, out lowFeatures);
                    key.SetValue("Features", lowFeatures, RegistryValueKind.DWord);
                    key.SetValue("FeaturesHigh", highFeatures, RegistryValueKind.DWord);
                    key.SetValue("GlRenderMode", installerProperties.GlRenderMode, RegistryValueKind.DWord);
                    key.SetValue("GlMode", installerProperties.GlMode, RegistryValueKind.DWord);
                    key.SetValue("Camera", 1, RegistryValueKind.DWord);
                    key.SetValue("ConfigSynced", 0, RegistryValueKind.DWord);
                    key.SetValue("HScroll", 1, RegistryValueKind.DWord);
                    key.SetValue("GpsMode", 1, RegistryValueKind.DWord);
                    key.SetValue("FileSystem", 1, RegistryValueKind.DWord);
                    key.SetValue("UsbAutoMount", 1, RegistryValueKind.DWord);
                    key.SetValue("StopZygoteOnClose", 0, RegistryValueKind.DWord);
                    key.SetValue("FenceSyncType", 1, RegistryValueKind.DWord);
                    key.SetValue("FrontendNoClose", 0, RegistryValueKind.DWord);
                    // GPS coordinates start empty; SetLatLongInRegistry, called after these
                    // writes, may replace them, so this order must be kept or the lookup would be
                    // blanked.
                    key.SetValue("GpsComPort", "");
                    key.SetValue("GpsSource", 0, RegistryValueKind.DWord);
                    key.SetValue("GpsLatitude", "");
                    key.SetValue("GpsLongitude", "");
                    key.SetValue("GlPort", 2901, RegistryValueKind.DWord);
                    key.SetValue("HostSensorPort", 11003, RegistryValueKind.DWord);
                    key.SetValue("FEControlBar", 0, RegistryValueKind.DWord);
                    key.SetValue("SoftControlBarHeightLandscape", 0, RegistryValueKind.DWord);
                    key.SetValue("SoftControlBarHeightPortrait", 0, RegistryValueKind.DWord);
                    key.SetValue("GrabKeyboard", 0, RegistryValueKind.DWord);
                    key.SetValue("DisableDWM", 0, RegistryValueKind.DWord);
                    key.SetValue("DisablePcIme", 0, RegistryValueKind.DWord);
                    key.SetValue("CustomLauncher", "");
                    key.SetValue("IsFrontendFirstLaunch", 1, RegistryValueKind.DWord);

                    // SystemStats records 1 when the installer already sent system info stats, and
                    // 0 otherwise.
                    if (installerProperties.IsSystemInfoStatsSent)
                    {
                        Logger.Info("System Info Stats already sent");
                        key.SetValue("SystemStats", 1, RegistryValueKind.DWord);
                    }
                    else
                        key.SetValue("SystemStats", 0, RegistryValueKind.DWord);

                    key.SetValue("EnableBSTVC", 0, RegistryValueKind.DWord);
                    key.SetValue("OEM", Oem.Instance.OEM);
                    key.SetValue("ServiceStoppedGracefully", 1, RegistryValueKind.DWord);
                    key.SetValue("GlHotAttach", 0, RegistryValueKind.DWord);
                    key.SetValue("ForceVMLegacyMode", 1, RegistryValueKind.DWord);
                    key.SetValue("OemControlBarHeight", 40, RegistryValueKind.DWord);
                    key.SetValue("FrontendServerPort", 2871, RegistryValueKind.DWord);
                    // Matches the bstandroidport=9999 token in the boot string.
                    key.SetValue("bstandroidport", 9999, RegistryValueKind.DWord);
                    key.SetValue("TriggerMemoryTrimThreshold", 700, RegistryValueKind.DWord);
                    key.SetValue("TriggerMemoryTrimTimerInterval", 60000, RegistryValueKind.DWord);

                    // Runs while the key is still open. A failed lookup is logged inside and does
                    // not fail CreateRegistry.
                    SetLatLongInRegistry(key);
                    int controlBarValue = 1;
                    // Only bit 0 of AndroidFeatureBits matters: with bits 5 (binary 101) the soft
                    // control bar is disabled (0); with 4 (binary 100) it stays enabled (1).
                    if ((Oem.Instance.AndroidFeatureBits & 1u) == 1u)
                        controlBarValue = 0;
                    key.SetValue("SoftControlBarEnabled", controlBarValue, RegistryValueKind.DWord);
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.FrameBufferRegKeyPath))
                {
                    key.SetValue("Depth", 16, RegistryValueKind.DWord);
                    key.SetValue("FullScreen", 0, RegistryValueKind.DWord);
                    key.SetValue("WindowState", 1, RegistryValueKind.DWord);
                    key.SetValue("HideBootProgress", 1, RegistryValueKind.DWord);

                    int windowWidth, windowHeight, guestWidth, guestHeight;
                    // Host window size and guest size come from GetScreenResolution and are stored
                    // unchanged.
                    InstallerUtils.InstallerUtils.GetScreenResolution(out windowWidth, out windowHeight, out guestWidth, out guestHeight);


                    key.SetValue("WindowWidth", windowWidth, RegistryValueKind.DWord);
                    key.SetValue("WindowHeight", windowHeight, RegistryValueKind.DWord);
                    key.SetValue("GuestWidth", guestWidth, RegistryValueKind.DWord);
                    key.SetValue("GuestHeight", guestHeight, RegistryValueKind.DWord);
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.Network0RegKeyPath))
                {
                    // Each rule has the form protocol:port:port and is stored as a REG_MULTI_SZ
                    // list.
                    key.SetValue("InboundRules", new string[] { "tcp:5555:5555", "tcp:6666:6666", "tcp:7777:7777", "tcp:9999:9999", "udp:12000:12000" }, RegistryValueKind.MultiString);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.NetworkRedirectRegKeyPath))
                {
                    // Each value name is protocol/port, and each DWORD is the port it maps to.
                    key.SetValue("tcp/5555", 5555, RegistryValueKind.DWord);
                    key.SetValue("tcp/6666", 6666, RegistryValueKind.DWord);
                    key.SetValue("tcp/7777", 7777, RegistryValueKind.DWord);
                    key.SetValue("tcp/9999", 8888, RegistryValueKind.DWord);
                    key.SetValue("udp/12000", 12000, RegistryValueKind.DWord);
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.SharedFolder0RegKeyPath))
                {
                    // Six shared folders are written: two under DataDir\UserData, and four shell
                    // folders. MyPictures and Personal resolve for the account running the
                    // installer; the two CSIDL ids give the all-users folders.
                    string pathSF0 = Path.Combine(installerProperties.DataDir, @"UserData\SharedFolder\");
                    key.SetValue("Name", "BstSharedFolder");
                    key.SetValue("Path", pathSF0);
                    key.SetValue("Writable", 1, RegistryValueKind.DWord);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.SharedFolder1RegKeyPath))
                {
                    string pathSF1 = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    key.SetValue("Name", "Pictures");
                    key.SetValue("Path", pathSF1);
                    key.SetValue("Writable", 1, RegistryValueKind.DWord);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.SharedFolder2RegKeyPath))
                {
                    string pathSF2 = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_PICTURES);
                    key.SetValue("Name", "PublicPictures");
                    key.SetValue("Path", pathSF2);
                    key.SetValue("Writable", 1, RegistryValueKind.DWord);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.SharedFolder3RegKeyPath))
                {
                    string pathSF3 = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    key.SetValue("Name", "Documents");
                    key.SetValue("Path", pathSF3);
                    key.SetValue("Writable", 1, RegistryValueKind.DWord);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.SharedFolder4RegKeyPath))
                {
                    string pathSF4 = InstallerUtils.InstallerUtils.GetFolderPath(CSIDL_COMMON_DOCUMENTS);
                    key.SetValue("Name", "PublicDocuments");
                    key.SetValue("Path", pathSF4);
                    key.SetValue("Writable", 1, RegistryValueKind.DWord);
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.SharedFolder5RegKeyPath))
                {
                    string pathSF5 = Path.Combine(installerProperties.DataDir, @"UserData\InputMapper");
                    key.SetValue("Name", "InputMapper");
                    key.SetValue("Path", pathSF5);
                    key.SetValue("Writable", 1, RegistryValueKind.DWord);
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.LogRotatorRegKeyPath))
                {
                    key.SetValue("BacklogCount", 5, RegistryValueKind.DWord);
                    // 8 * 1024 = 8192 is stored as MaximumSize; BacklogCount keeps up to 5 rotated
                    // files.
                    key.SetValue("MaximumSize", 8 * 1024, RegistryValueKind.DWord);
                    // Each rule holds three pipe-separated fields: the log file name, a
                    // rotated-name pattern with %NUM% as placeholder, and EVENT: followed by one
                    // or more comma-separated global event names.
                    key.SetValue("Rules", new string[] {"Core.log|Core-%NUM%.log|EVENT:Global\\BrilaLix_Core_Service_LogRotate_Event",
                        "BrilaLixUsers.log|BrilaLixUsers-%NUM%.log|EVENT:Global\\BrilaLix_LogRotate_Frontend,Global\\BrilaLix_LogRotate_Agent",
                        "BrilaLixUpdater.log|BrilaLixUpdater-%NUM%.log|EVENT:Global\\BrilaLix_LogRotate_Updater"
                    }, RegistryValueKind.MultiString);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.LogRotatorServiceRegKeyPath))
                {
                    key.SetValue("RotateInterval", 1, RegistryValueKind.DWord);
                }

                // The block is empty on purpose: CreateSubKey creates the key even when no values
                // are written, so later readers find it present.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.MonitorsRegKeyPath))
                {
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.RegUpdaterPath))
                {
                    // The feature flag picks which of two manifest hosts is used; in both cases
                    // the URL ends with manifest_<version>_<OEM>.
                    if (Features.IsFeatureEnabled(536870912ul))
                        key.SetValue("ManifestURL", "http://cdn-cn.example/updates/manifest_" + "2.5.61.6287" + "_" + Oem.Instance.OEM);
                    else
                        key.SetValue("ManifestURL", "http://cdn.example/updates/manifest_" + "2.5.61.6287" + "_" + Oem.Instance.OEM);
                }
                // Created empty, like the Monitors key, so the key exists after install.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.HKLMManifestRegKeyPath))
                {

                }

                // Runs last, after every key has been created, and only when none of the earlier
                // writes threw.
                InstallerUtils.InstallerUtils.GrantBrilalixRegistrySubKeyFullAccess();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Got error in creating registry err:{0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Asks the host's country endpoint for a "latlong" field and splits it at the first comma,
        /// e.g. "12.5,77.6" gives latitude "12.5" and longitude "77.6". An empty value leaves the
        /// blank GPS entries as they are.
        /// </summary>
        private void SetLatLongInRegistry(RegistryKey guestsAndroidConfigKey)
        {
            try
            {
                string hostUrl = Utils.GetHostUrl();
                string url = string.Format("{0}/{1}", hostUrl, Strings.GetCountryUrl);
                // Any failure in the request, JSON parsing or splitting is caught below and only
                // logged, so the GPS values keep whatever was written before.
                string responseStr = Common.HTTP.Client.Get(url, null, false);
                Logger.Info("Got resp: " + responseStr);
                CodeTitans.JSon.JSonReader jreader = new CodeTitans.JSon.JSonReader();
                CodeTitans.JSon.IJSonObject jsonObject = jreader.ReadAsJSonObject(responseStr);
                string latLong = jsonObject["latlong"].StringValue.Trim();
                if (!string.IsNullOrEmpty(latLong))
                {
                    // With no comma, IndexOf returns -1, and Substring(0, -1) throws
                    // ArgumentOutOfRangeException; the catch below logs it and no coordinates are
                    // written.
                    string latitude = latLong.Substring(0, latLong.IndexOf(","));
                    string longitude = latLong.Substring(latLong.IndexOf(",") + 1);
                    guestsAndroidConfigKey.SetValue("GpsLatitude", latitude);
                    guestsAndroidConfigKey.SetValue("GpsLongitude", longitude);
                    Logger.Info("GpsLatitude set to {0} and GpsLongitude set to {1}", latitude, longitude);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("got exception when setting lat and lang ex :{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Adds HD-Agent.exe to the current user's Run key, so it starts at that user's logon.
        /// Exceptions are logged at Info level and swallowed, so the caller gets no sign of
        /// failure.
        /// </summary>
        public void SetAutorunReg()
        {
            Logger.Info("SetAutorunReg called");
            try
            {
                string runKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
                {
                    string agentExe = Path.Combine(installerProperties.InstallDir, "HD-Agent.exe");
                    // The Run entry goes under HKEY_CURRENT_USER, so it applies only to the
                    // account running the installer, not to all users.
                    RegistryKey runKey = Registry.CurrentUser.CreateSubKey(runKeyPath);
                    runKey.SetValue("BrilaLix Agent", agentExe);
                    runKey.Close();
                }

            }
            catch (Exception e)
            {
                Logger.Info(e.ToString());
            }
            Logger.Info("SetAutorunReg end.");
        }

        /// <summary>
        /// Registers the Brilalix.Apk class under HKEY_CLASSES_ROOT: a description, an icon from
        /// InstallDir, and "open" as the default verb. The open verb runs HD-ApkHandler.exe on the
        /// file. Unlike the other methods, it has no try/catch, so registry errors reach the
        /// caller.
        /// </summary>
        public void SetApkHandlerOpenWithRegistry()
        {
            Logger.Info("SetApkHanderOpenWithRegistry start");
            using (RegistryKey ApkKey = Registry.ClassesRoot.CreateSubKey("Brilalix.Apk"))
            {
                ApkKey.SetValue("", "BrilaLix Android Package File");
            }

            using (RegistryKey ApkDefaultIconKey = Registry.ClassesRoot.CreateSubKey(@"Brilalix.Apk\DefaultIcon"))
            {
                string LocationOfLogo = Path.Combine(installerProperties.InstallDir, @"ProductLogo.ico");
                ApkDefaultIconKey.SetValue("", LocationOfLogo);
            }

            using (RegistryKey ApkShellKey = Registry.ClassesRoot.CreateSubKey(@"Brilalix.Apk\Shell"))
            {
                // The Shell key's default value names the verb used on double-click; it must match
                // the "open" subkey created next.
                ApkShellKey.SetValue("", "open");
            }

            using (RegistryKey ApkShellOpenKey = Registry.ClassesRoot.CreateSubKey(@"Brilalix.Apk\Shell\open"))
            {
                ApkShellOpenKey.SetValue("", "Open with BrilaLix APK Installer");
            }

            using (RegistryKey ApkShellOpenCommandKey = Registry.ClassesRoot.CreateSubKey(@"Brilalix.Apk\Shell\open\command"))
            {
                string LocationOfHandler = Path.Combine(installerProperties.InstallDir, @"HD-ApkHandler.exe");
                // The shell replaces %1 with the opened file's path; the quotes keep a path with
                // spaces as one argument, e.g. <InstallDir>\HD-ApkHandler.exe "C:\My
                // Apps\game.apk".
                string command = String.Format("{0} \"%1\"", LocationOfHandler);
                ApkShellOpenCommandKey.SetValue("", command);
            }

            Logger.Info("SetApkHanderOpenWithRegistry end");
        }
    }

}
