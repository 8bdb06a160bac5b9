/*
 * Runs the installer's compatibility checks and turns their failures into one integer bit mask
 * plus a text explanation. PerformPreInstallChecks calls each check in a fixed order and passes
 * the same reason string and mask by reference. A failing check appends a localized line and sets
 * bit (code - 1) through SetBit. The OS-version checks run only when the OS info can be read, and
 * several checks catch their own exceptions so that a probe which fails does not flag the machine.
 * Some checks also fill the shared InstallerProperties with graphics details and the size of
 * existing Android data, and the final mask is saved under the user's product key and returned.
 */
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Device;
using BrilaLix.hyperDroid.InstallerUtils;
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Installer
{
    internal class PreInstallChecks
    {
        /// <summary>
        /// Each nonzero code N owns bit N - 1 of the mask. For example, INSUFFICIENT_DISKSPACE = 4
        /// sets bit 3 (value 8) and INSUFFICIENT_PHYSICALMEMORY = 5 sets bit 4 (value 16), so both
        /// failing give 24. Renumbering would change the stored and returned masks.
        /// </summary>
        public enum PreInstallCheckCode
        {
            // should not change the order just append to the end
            SUCCESS = 0,
            WINXP64_UNSUPPORTED,
            WINXPSP3_REQUIRED,
            WINVISTASP2_REQUIRED,
            INSUFFICIENT_DISKSPACE,
            INSUFFICIENT_PHYSICALMEMORY,
            DX_UNSUPPORTED,
            REGISTRY_EDITING_DISABLED,
            DOTNET2_SP2REQUIRED,
            DOTNET35_FULLREQUIRED,
            ANY_OTHER_EXCEPTION,
        }

        InstallerProperties installerProperties;
        
        public PreInstallChecks(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }
        
        public int PerformPreInstallChecks(ref string reason)
        {
            Logger.Info("Starting PreInstall Checks");     
            // Starts at 0, which equals SUCCESS; each failed check ORs in its own bit.
            int compatibilityNotifyValue = 0;
            string osName, servicePack, osArch;
            osName = servicePack = osArch = "";
            Logger.Info("Checking for Supported OS...");
            if (Utils.GetOSInfo(out osName, out servicePack, out osArch))
            {
                Logger.Info("OS info: Name: {0}, Service Pack: {1}, Arch: {2}", osName, servicePack, osArch);

                WinXP64UnSupportedCheck(ref reason, ref compatibilityNotifyValue, osName, servicePack, osArch);

                WinXPSP3RequiredCheck(ref reason, ref compatibilityNotifyValue, osName, servicePack, osArch);

                WinVistaSP2Required(ref reason, ref compatibilityNotifyValue, osName, servicePack, osArch);
            }
            else
            {
                Logger.Error("failed in checking os info info, skipping winxp64, winxpsp3 and winvistasp2 check");
            }

            CheckDiskSpace(ref reason, ref compatibilityNotifyValue);

            CheckPhyiscalMemory(ref reason, ref compatibilityNotifyValue);

            CheckDXSupported(ref reason, ref compatibilityNotifyValue);

            CheckRegEditPermission(ref reason, ref compatibilityNotifyValue);

            CheckDotNetRequiredSetup(ref reason, ref compatibilityNotifyValue, Oem.Instance.IsDotnet3Point5Required);

            // CreateSubKey opens the HKCU key if it exists or creates it if not, and the value is
            // written even when the mask is 0.
            RegistryKey root = Registry.CurrentUser.CreateSubKey(Strings.RegBasePath);
            root.SetValue("Compatible", compatibilityNotifyValue);
            root.Close();
            Logger.Info("compatibility = {0}", compatibilityNotifyValue);

            return compatibilityNotifyValue;
        }

        void CheckDXSupported(ref string reason, ref int compatibiltyValue)
        {
            int result;
            string vendor = "";
            string version = "";
            string renderer = "";

            // The renderer probe is handed the ProgramFiles folder that sits beside the running
            // installer.
            string exeParentFolderPath = AppDomain.CurrentDomain.BaseDirectory;
            string path = Path.Combine(exeParentFolderPath, "ProgramFiles");
            bool ret = Utils.CheckSupportedGlRenderMode(out result, out vendor, out renderer, out version, path);
            if (ret == false)
            {
                // GlMode -1 marks a failed probe and 1 a successful one. On success the render
                // mode, renderer, vendor and version are also copied into the properties.
                installerProperties.GlMode = -1;
                Logger.Error("Error Occurred dx check failed");
                reason += Locale.Strings.GetLocalizedString(PreInstallCheckCode.DX_UNSUPPORTED.ToString()) + "\n";
                SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.DX_UNSUPPORTED - 1);
                return;
            }

            installerProperties.GlMode = 1;
            installerProperties.GlRenderMode = result;
            installerProperties.GlRenderer = renderer;
            installerProperties.GlVendor = vendor;
            installerProperties.GlVersion = version;
        }

        void CheckRegEditPermission(ref string reason, ref int compatibiltyValue)
        {
            Logger.Info("Performing Registry Permissions check");

            // Write access to HKLM is tested by opening or creating the product key there. Any
            // exception, such as denied access, sets the REGISTRY_EDITING_DISABLED bit (code 7,
            // bit 6, value 64). On success the key is left in place.
            try
            {
                //create registry key if permission is there
                RegistryKey localMachine = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath);
                localMachine.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Error Occurred, Err : {0}", ex.ToString());
                reason += Locale.Strings.GetLocalizedString(PreInstallCheckCode.REGISTRY_EDITING_DISABLED.ToString()) + "\n";
                SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.REGISTRY_EDITING_DISABLED - 1);

            }
        }

        /// <summary>
        /// ORs a single bit into val, so setting a bit twice leaves val unchanged; two disk-space
        /// failures still set only bit 3. Positions up to 30 keep the mask positive.
        /// </summary>
        static void SetBit(ref int val, int position)
        {
            val = val | (1 << position);
        }

        void WinXP64UnSupportedCheck(ref string reason, ref int compatibiltyValue, string osName, string servicePack, string osArch)
        {
            try
            {
                // Case-insensitive exact match on "XP"; any other OS name leaves the mask
                // untouched.
                if (string.Compare(osName, "XP", true) == 0)
                {
                    Logger.Info("Checking for 64 bit...");
                    if (Utils.IsOs64Bit())
                    {
                        reason += Locale.Strings.GetLocalizedString(PreInstallCheckCode.WINXP64_UNSUPPORTED.ToString()) + "\n";
                        SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.WINXP64_UNSUPPORTED - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check Win XP 64 bit support for OS. err: " + ex.ToString());
                Logger.Error("Ignoring win xp 64 bit check");
            }
        }

        void WinXPSP3RequiredCheck(ref string reason, ref int compatibiltyValue, string osName, string servicePack, string osArch)
        {
            try
            {
                if (string.Compare(osName, "XP", true) == 0)
                {
                    Logger.Info("Checking for service pack 3...");
                    // Convert.ToInt32 turns a null string into 0, which gets flagged, while
                    // non-numeric text throws and the catch skips the check. For example, "2"
                    // gives 2 < 3 and sets bit 1 (value 2).
                    Int32 val = Convert.ToInt32(servicePack);
                    if (val < 3)
                    {
                        reason += Locale.Strings.GetLocalizedString(PreInstallCheckCode.WINXPSP3_REQUIRED.ToString()) + "\n";
                        SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.WINXPSP3_REQUIRED - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to do winxpsp3check err: " + ex.ToString());
                Logger.Error("Ignoring xp3 check");
            }
        }

        void WinVistaSP2Required(ref string reason, ref int compatibiltyValue, string osName, string servicePack, string osArc)
        {
            try
            {
                Logger.Info("Checking for windows vista sp2");
                // Same pattern as the XP check, but for "VISTA" with a minimum service pack of 2;
                // "1" sets bit 2 (value 4).
                if (string.Compare(osName, "VISTA", true) == 0)
                {
                    Int32 val = Convert.ToInt32(servicePack);
                    if (val < 2)
                    {
                        reason += Locale.Strings.GetLocalizedString(PreInstallCheckCode.WINVISTASP2_REQUIRED.ToString()) + "\n";
                        SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.WINVISTASP2_REQUIRED - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check vista sp2 required check. err: " + ex.ToString());
            }
        }

        /// <summary>
        /// Recursively sums the lengths of all files under d, and an empty tree gives 0. Any access
        /// error propagates to the caller.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            long Size = 0;
            // Add file sizes.
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                Size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                Size += DirSize(di);
            }
            return Size;
        }
         
        /// <summary>
        /// Sizes the Android data disks in the data dir for an upgrade backup. The sparse-folder
        /// pair is preferred over the .vdi pair, and both members of a pair must exist to be
        /// counted. The total is stored as AndroidDataSize, but space is required only for the
        /// sparse layout, at 1.5 times its size. For example, 4 GiB of sparse data asks for 6 GiB,
        /// while .vdi files ask for 0.
        /// </summary>
        long SpaceRequiredForBackUpData()
        { 
            string dir = Path.Combine(installerProperties.DataDir, "Android");
            string dataSparse = Path.Combine(dir, "Data.sparsefs");
            string sdcardSparse = Path.Combine(dir, "SDCard.sparsefs");
            string dataVdi = Path.Combine(dir, "Data.vdi");
            string sdcardVdi = Path.Combine(dir, "SDCard.vdi");
            long fileSize = 0;

            if (Directory.Exists(dataSparse) && Directory.Exists(sdcardSparse))
            {
                fileSize += DirSize(new DirectoryInfo(sdcardSparse));
                fileSize += DirSize(new DirectoryInfo(dataSparse));
            }
            else if (File.Exists(dataVdi) && File.Exists(sdcardVdi))
            {
                var dataVdiInfo = new FileInfo(dataVdi);
                fileSize += dataVdiInfo.Length;

                var sdcardVdiInfo = new FileInfo(sdcardVdi);
                fileSize += sdcardVdiInfo.Length;
            }

            installerProperties.AndroidDataSize = fileSize;
            long spaceRequired = 0;
            if (Directory.Exists(dataSparse) && Directory.Exists(sdcardSparse))
            {
                spaceRequired = (long)(fileSize * 1.5);
            } 
            return spaceRequired;
        }

        /// <summary>
        /// Sizes Android data backups left in TEMP, using the same sparse-then-vdi rule, and
        /// records the total as AndroidDataSize.
        /// </summary>
        long SpaceRequiredForBackUpDataInTempIfPresent()
        { 
            string tempPreUpgradeEnv = Environment.GetEnvironmentVariable("TEMP");
            string dataSparse = Path.Combine(tempPreUpgradeEnv, "BST_Data.sparsefs_backup");
            string sdcardSparse = Path.Combine(tempPreUpgradeEnv, "BST_SDCard.sparsefs_backup");
            string dataVdi = Path.Combine(tempPreUpgradeEnv, "Data.vdi_backup");
            string sdcardVdi = Path.Combine(tempPreUpgradeEnv, "SDCard.vdi_backup");
            string tempDriveRoot = Directory.GetDirectoryRoot(tempPreUpgradeEnv);
            string dataDirDriveRoot = Directory.GetDirectoryRoot(installerProperties.DataDir);
            long fileSize = 0;

            if (Directory.Exists(dataSparse) && Directory.Exists(sdcardSparse))
            {
                fileSize += DirSize(new DirectoryInfo(sdcardSparse));
                fileSize += DirSize(new DirectoryInfo(dataSparse));
            }
            else if (File.Exists(dataVdi) && File.Exists(sdcardVdi))
            {
                var dataVdiInfo = new FileInfo(dataVdi);
                fileSize += dataVdiInfo.Length;

                var sdcardVdiInfo = new FileInfo(sdcardVdi);
                fileSize += sdcardVdiInfo.Length;
            }

            installerProperties.AndroidDataSize = fileSize;

            long spaceRequired = 0;
            // Across drives the backup has to be copied, so its full size is needed; on the same
            // drive it is moved and needs nothing extra. For example, 1 GiB of .vdi backups on C:
            // with the data dir on D: asks for 1 GiB.
            if (!(tempDriveRoot.Equals(dataDirDriveRoot, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.Info("The temp root dir {0} and dataDir root dir {1} are NOT same", tempDriveRoot, dataDirDriveRoot);
                spaceRequired = fileSize;
            }
            else
            {
                Logger.Info("The temp root dir {0} and dataDir root dir {1} are same will use move operation", tempDriveRoot, dataDirDriveRoot);
            }

            // A sparse backup replaces the drive-based result with 1.5 times its size, even when
            // both paths are on the same drive.
            if (Directory.Exists(dataSparse) && Directory.Exists(sdcardSparse))
            {
                spaceRequired = (long)(fileSize * 1.5);
            }
            return spaceRequired;
        }

        void CheckDiskSpace(ref string reason, ref int compatibiltyValue)
        {

            // Main drive check
            try
            {
                Logger.Info("Checking for disk space...");
                // The data dir's drive must hold the larger of the computed need and 2 GiB
                // (2147483648 bytes).
                DriveInfo drv = new DriveInfo(installerProperties.DataDir);
                long diskSpaceAvailable = drv.AvailableFreeSpace;


                long spaceRequied = 0;
                // Upgrades measure the data still in the data dir, while other installs measure
                // backups left in TEMP.
                if (installerProperties.IsUpgradeScenario)
                {
                    spaceRequied = SpaceRequiredForBackUpData();
                    Logger.Info("the spaceRequired returned is {0}", spaceRequied);
                }
                else
                {
                    spaceRequied = SpaceRequiredForBackUpDataInTempIfPresent();
                    Logger.Info("the spaceRequired returned is {0}", spaceRequied);
                }

                long minReq = 2147483648L;
                if (spaceRequied < minReq)
                {

                    Logger.Info("setting default space required equal to 2 GB");
                    spaceRequied = minReq;
                }

                Logger.Info("the space required is {0}", spaceRequied);

                if (diskSpaceAvailable < spaceRequied)
                {
                    // The amount is shown in whole GiB, rounded up: 6442450944 bytes gives 6, and
                    // 2.5 GiB gives 3.
                    int requiredSpace = (int)Math.Ceiling(spaceRequied / (1024.0 * 1024.0 * 1024.0));
                    reason = reason + Locale.Strings.GetLocalizedString(PreInstallCheckCode.INSUFFICIENT_DISKSPACE.ToString()) + " " + requiredSpace + "GB in Drive " + drv.Name + "\n";
                    PreInstallChecks.SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.INSUFFICIENT_DISKSPACE - 1);
                }

                Logger.Info("Checking for disk space in install Dir {0}", installerProperties.InstallDir);
                // A second, fixed check: the install dir's drive needs 70 MiB (73400320 bytes),
                // reported as 70MB. Both disk checks set the same bit, so the reason can gain two
                // lines while the mask gains only one bit.
                DriveInfo targetDrv = new DriveInfo(installerProperties.InstallDir);
                diskSpaceAvailable = targetDrv.AvailableFreeSpace;

                spaceRequied = 70 * 1024 * 1024;

                if (diskSpaceAvailable < spaceRequied)
                {
                    int diskSpaceReqInMB = (int)spaceRequied / (1024 * 1024);

                    Logger.Info("the install dir does not have space required");
                    reason = reason + Locale.Strings.GetLocalizedString(PreInstallCheckCode.INSUFFICIENT_DISKSPACE.ToString()) + " " + diskSpaceReqInMB + "MB in Drive " + targetDrv.Name + "\n";
                    PreInstallChecks.SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.INSUFFICIENT_DISKSPACE - 1);
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the check, including from the size helpers, skips
                // everything after it, so the install-dir test may never run.
                Logger.Error("Failed to check disk space. err: " + ex.ToString());
                Logger.Error("Ignoring disk space check");
            }
        }

        void CheckPhyiscalMemory(ref string reason, ref int compatibiltyValue)
        {
            try
            {
                Logger.Info("Checking for physical memory...");
                // WMI reports the total in bytes as text, and it must be at least 1 GiB
                // (1073741824). A query or parse failure is caught and the check is skipped.
                string totalPhyiscalMem = Profile.GetSysInfo("Select TotalPhysicalMemory from Win32_ComputerSystem");
                long phyiscalMem = long.Parse(totalPhyiscalMem);
                long phyiscalMemoryReq = 1073741824;

                if (phyiscalMem < phyiscalMemoryReq)
                {
                    reason = reason + Locale.Strings.GetLocalizedString(PreInstallCheckCode.INSUFFICIENT_PHYSICALMEMORY.ToString()) + "\n";
                    PreInstallChecks.SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.INSUFFICIENT_PHYSICALMEMORY - 1);
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check physical memory. err: " + ex.ToString());
                Logger.Error("ignoring physical memory check");
            }
        }

        void CheckDotNetRequiredSetup(ref string reason, ref int compatibiltyValue, bool checkDotNet3Point5)
        {
            Logger.Info("Checking for dot net support");
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            {
                // Flags only when neither .NET 4 Full nor 3.5 is found. The && short-circuits, so
                // 3.5 is not probed when 4 Full is present.
                if (false == CheckForDotnet4Full(ndpKey) && false == CheckForDotnet3Point5(ndpKey))
                {
                    // If the OEM requires 3.5, its absence is flagged directly. Otherwise .NET 2.0
                    // SP2 is accepted as a fallback and flagged only if it is also missing.
                    if (checkDotNet3Point5)
                    {
                        reason = reason + Locale.Strings.GetLocalizedString(PreInstallCheckCode.DOTNET35_FULLREQUIRED.ToString()) + "\n";
                        PreInstallChecks.SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.DOTNET35_FULLREQUIRED - 1);
                    } 
                    else if (false == CheckForDotNetSp2(ndpKey))
                    {
                        reason = reason + Locale.Strings.GetLocalizedString(PreInstallCheckCode.DOTNET2_SP2REQUIRED.ToString()) + "\n";
                        PreInstallChecks.SetBit(ref compatibiltyValue, (int)PreInstallCheckCode.DOTNET2_SP2REQUIRED - 1);
                    }
                }
            }
        }

        bool CheckForDotNetSp2(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dot net 2 sp2 installation");

            RegistryKey dotnet20Key = dotnetNDPKey.OpenSubKey(@"v2.0.50727");
            if (dotnet20Key == null)
            {
                Logger.Error("Machine does not have dot net sp2 installed");
                return false;
            }

            int installed = (int)dotnet20Key.GetValue("Install");
            int sp = (int)dotnet20Key.GetValue("SP");
            dotnet20Key.Close();
            // Requires Install to be exactly 1 and SP to be exactly 2.
            if (installed != 1 || sp != 2)
            {
                Logger.Error("Machine does not have dot net sp2 installed");
                return false;
            }
            Logger.Info("Machine has dotnet 2 installed");

            return true;
        }

        bool CheckForDotnet3Point5(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dotnet 3.5 installation");

            RegistryKey dotnet35Key = dotnetNDPKey.OpenSubKey(@"v3.5");
            if (dotnet35Key == null)
            {
                Logger.Error("Machine does not have dot net 3.5 installed");
                return false;
            }

            // Missing values default to 0, so the key must show Install = 1 and a nonzero SP;
            // Install 1 with SP 0 fails.
            int installed = (int)dotnet35Key.GetValue("Install", 0);
            int sp = (int)dotnet35Key.GetValue("SP", 0);
            dotnet35Key.Close();
            if (installed != 1 || sp == 0)
            {
                Logger.Error("Machine does not have dot net 3.5 installed or dot net 3.5 sp greater than 0");
                return false;
            }
            Logger.Info("Machine has dot net 3.5 installed");

            return true;
        }

        bool CheckForDotnet4Full(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dotnet 4 full installation");

            RegistryKey dotnet40Key = dotnetNDPKey.OpenSubKey(@"v4\Full");
            if (dotnet40Key == null)
            {
                Logger.Error("Machine does not have dot net 4 full installed");
                return false;
            }

            int installed = (int)dotnet40Key.GetValue("Install");
            dotnet40Key.Close();
            // Only Install = 1 under v4\Full counts as present.
            if (installed != 1)
            {
                Logger.Error("Machine does not have dot net 4 full installed");
                return false;
            }
            Logger.Info("Machine has dot net 4 full is installed");

            return true;
        }
    }
}
