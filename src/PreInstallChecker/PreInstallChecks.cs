/*
 * Runs a fixed series of installer compatibility checks: OS version and service pack, disk space,
 * physical memory, OpenGL render support, registry write access, .NET Framework presence and temp
 * folder write access. Each failing check appends a localized, newline-terminated message to a
 * shared reason string and sets its own bit in an integer mask. The OS checks run only when OS
 * details could be read. The finished mask is stored under the current user's registry base path
 * as "Compatible" and returned, with 0 meaning every check passed. Some checks also fill GL and
 * Android data size fields on the installer properties when they are supplied.
 */
using System;
using System.Linq;
using System.IO;
using BrilaLix.hyperDroid.Common;
using System.Management;
using BrilaLix.hyperDroid.InstallerUtils;
using Microsoft.Win32;
using BrilaLix.hyperDroid.Locale;
using BrilaLix.hyperDroid.Device;
using Strings = BrilaLix.hyperDroid.Locale.Strings;

namespace BrilaLix.hyperDroid.PreInstallChecker
{
    class PreInstallChecks
    {
        /// <summary>
        /// The member names double as lookup keys for localized messages through ToString(). The
        /// mask bit positions are passed to SetBit separately and do not all equal these numeric
        /// values; for example, DX_UNSUPPORTED is 6 but its check sets bit 5.
        /// </summary>
        public enum PreInstallCheckCode
        {
            SUCCESS = 0,
            WINXP64_UNSUPPORTED = 1,
            WINXPSP3_REQUIRED,
            WINVISTASP2_REQUIRED,
            INSUFFICIENT_DISKSPACE,
            INSUFFICIENT_PHYSICALMEMORY,
            DX_UNSUPPORTED,
            REGISTRY_EDITING_DISABLED,
            DOTNET35_FULLREQUIRED,
            DOTNET45_REQUIRED,
            TEMP_FOLDER_PERMISSION,
            ANY_OTHER_EXCEPTION
        };

        /// <summary>
        /// May be null; every write to it below is guarded, so checks still run without it and only
        /// the property updates are skipped.
        /// </summary>
        InstallerUtils.InstallerProperties installerProperties;
        string mInstallDir = "";
        string mDataDir;

        public PreInstallChecks(InstallerUtils.InstallerProperties installerProperties, string installDir, string dataDir)
        {
            this.installerProperties = installerProperties;
            mInstallDir = installDir;
            mDataDir = dataDir;
        }

        /// <summary>
        /// Calls every check in turn, in this order, against the same reason and mask, so messages
        /// appear in check order. For example, 64-bit XP with under 1 GB of RAM sets bits 0 and 4,
        /// which returns 1 + 16 = 17.
        /// </summary>
        public int PerformPreInstallChecks(ref string reason)
        {
            Logger.Info("Starting PreInstall Checks");
            int compatibility = 0;
            string os_name = "";
            string os_sp = "";
            string os_arch = "";

            Logger.Info("Checking for Supported OS...");

            // When OS info can't be read, bits 0 to 2 stay clear, so an unknown OS is treated as
            // passing those checks.
            if (Utils.GetOSInfo(out os_name, out os_sp, out os_arch))
            {
                Logger.Info("OS info: Name: {0}, Service Pack: {1}, Arch: {2}", os_name, os_sp, os_arch);
                WinXP64UnSupportedCheck(ref reason, ref compatibility, os_name, os_sp, os_arch);
                WinXPSP3RequiredCheck(ref reason, ref compatibility, os_name, os_sp, os_arch);
                WinVistaSP2Required(ref reason, ref compatibility, os_name, os_sp, os_arch);
            }
            else
            {
                Logger.Error("failed in checking os info info, skipping winxp64, winxpsp3 and winvistasp2 check");
            }
            CheckDiskSpace(ref reason, ref compatibility);
            CheckPhyiscalMemory(ref reason, ref compatibility);
            CheckDXSupported(ref reason, ref compatibility);
            CheckRegEditPermission(ref reason, ref compatibility);
            CheckDotNetRequiredSetup(ref reason, ref compatibility, Oem.Instance.IsDotnet4Point5Required);
            CheckTempFolderPermission(ref reason, ref compatibility);

            // CreateSubKey opens the key or creates it if missing. The mask is written even when
            // it is 0, which records a clean result.
            RegistryKey regkey = Registry.CurrentUser.CreateSubKey(Common.Strings.RegBasePath);
            regkey.SetValue("Compatible", compatibility);
            regkey.Close();

            Logger.Info("compatibility = {0}", compatibility);
            return compatibility;
        }

        /// <summary>
        /// Toggles a probe file in TEMP: it deletes the file if it exists and creates it otherwise,
        /// so either branch exercises write access there. Only UnauthorizedAccessException is
        /// handled here and sets bit 10 (value 1024).
        /// </summary>
        private void CheckTempFolderPermission(ref string reason, ref int compatibiltyValue)
        {
            string tempDir = Environment.GetEnvironmentVariable("TEMP");
            string fileName = Common.Strings.TempFileCheckName;
            string fileFullPath = Path.Combine(tempDir, fileName);
            try
            {
                if (File.Exists(fileFullPath))
                {
                    File.Delete(fileFullPath);
                }
                else
                {
                    // Closing the returned stream right away releases the handle, so the empty
                    // probe file isn't left locked.
                    File.Create(fileFullPath).Close();
                }
            }
            catch (UnauthorizedAccessException uex)
            {
                Logger.Error("failed in creating a file, dont have access rights , ex: {0}", uex.ToString());
                Console.WriteLine(uex.ToString());
                reason += Strings.GetLocalizedString(PreInstallCheckCode.TEMP_FOLDER_PERMISSION.ToString()) + "\n" + tempDir + "\n";
                SetBit(ref compatibiltyValue, 10);
            }
        }

        /// <summary>
        /// Probes render support using files under a "ProgramFiles" folder beside the running
        /// executable's base directory. On failure GlMode becomes -1 and bit 5 (value 32) is set.
        /// On success GlMode becomes 1 and the detected mode, renderer, vendor and version are
        /// copied over.
        /// </summary>
        private void CheckDXSupported(ref string reason, ref int compatibiltyValue)
        {
            int mode;
            string vendor = "";
            string version = "";
            string renderer = "";
            string currDir = AppDomain.CurrentDomain.BaseDirectory;
            string pfDir = Path.Combine(currDir, "ProgramFiles");
            if (!Utils.CheckSupportedGlRenderMode(out mode, out vendor, out renderer, out version, pfDir))
            {
                if (installerProperties != null)
                {
                    installerProperties.GlMode = -1;
                }
                Logger.Error("Error Occurred dx check failed");

                reason += Strings.GetLocalizedString(PreInstallCheckCode.DX_UNSUPPORTED.ToString()) + "\n";

                SetBit(ref compatibiltyValue, 5);
                return;
            }
            if (installerProperties != null)
            {
                installerProperties.GlMode = 1;
                installerProperties.GlRenderMode = mode;
                installerProperties.GlRenderer = renderer;
                installerProperties.GlVendor = vendor;
                installerProperties.GlVersion = version;
            }
        }        

        /// <summary>
        /// Opening or creating the base key under HKEY_LOCAL_MACHINE tests machine-wide registry
        /// write access, which usually requires elevation. Any exception counts as a failure and
        /// sets bit 6 (value 64).
        /// </summary>
        private void CheckRegEditPermission(ref string reason, ref int compatibiltyValue)
        {
            Logger.Info("Performing Registry Permissions check");
            try
            {
                RegistryKey regkey = Registry.LocalMachine.CreateSubKey(Common.Strings.RegBasePath);
                regkey.Close();
            }
            catch (System.Exception ex)
            {
                Logger.Error("Error Occurred, Err : {0}", ex.ToString());

                reason += Strings.GetLocalizedString(PreInstallCheckCode.REGISTRY_EDITING_DISABLED.ToString()) + "\n";

                SetBit(ref compatibiltyValue, 6);
            }
        }

        //All error codes are bit encoded into compatibility variable and arranged from Right -> Left (LSB -> MSB)
        static void SetBit(ref int val, int position)
        {
            // ORs in one bit, so position 3 turns 0 into 8. Setting the same bit twice leaves it
            // unchanged, which is why both disk space failures share bit 3.
            val = val | (1 << position);
        }

        void WinXP64UnSupportedCheck(ref string reason, ref int compatibiltyValue, string osName, string servicePack, string osArch)
        {
            try
            {
                // The OS name is compared to "XP" ignoring case. Any exception is logged and the
                // check is skipped, leaving bit 0 clear.
                if (string.Compare(osName, "XP", true) == 0)
                {
                    Logger.Info("Checking for 64 bit...");
                    if (Utils.IsOs64Bit())
                    {
                        reason += Strings.GetLocalizedString(PreInstallCheckCode.WINXP64_UNSUPPORTED.ToString()) + "\n";

                        SetBit(ref compatibiltyValue, 0);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check Win XP 64 bit support for OS. err: " + e.ToString());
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
                    // A non-numeric service pack string throws FormatException, which is caught,
                    // so the check is ignored. A null string converts to 0 and counts as below
                    // SP3, which sets bit 1.
                    int sp = Convert.ToInt32(servicePack);
                    if (sp < 3)
                    {
                        reason += Strings.GetLocalizedString(PreInstallCheckCode.WINXPSP3_REQUIRED.ToString()) + "\n";

                        SetBit(ref compatibiltyValue, 1);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to do winxpsp3check err: " + e.ToString());
                Logger.Error("Ignoring xp3 check");
            }
        }

        void WinVistaSP2Required(ref string reason, ref int compatibiltyValue, string osName, string servicePack, string osArc)
        {
            try
            {
                Logger.Info("Checking for windows vista sp2");
                // Only an OS name equal to "VISTA", ignoring case, is examined. A service pack
                // below 2 sets bit 2, and parse failures are swallowed like in the XP check.
                if (string.Compare(osName, "VISTA", true) == 0)
                {
                    int sp = Convert.ToInt32(servicePack);
                    if (sp < 2)
                    {
                        reason += Strings.GetLocalizedString(PreInstallCheckCode.WINVISTASP2_REQUIRED.ToString()) + "\n";

                        SetBit(ref compatibiltyValue, 2);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check vista sp2 required check. err: " + e.ToString());
            }
        }

        /// <summary>
        /// Recursively sums file lengths through every subdirectory. Nothing is caught, so an
        /// unreadable folder throws out to the caller; in CheckDiskSpace that abandons the whole
        /// disk check.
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
        /// Sizes the existing Android data under the data directory. It uses the pair of sparse
        /// directories if both exist, otherwise the pair of .vdi files if both exist, otherwise 0.
        /// The total is always recorded as AndroidDataSize. Only the sparse layout produces a
        /// requirement, at 1.5 times its size: 4 GB of sparse data needs 6 GB. The .vdi layout
        /// returns 0, so the caller's 2 GB floor applies.
        /// </summary>
        private long SpaceRequiredForBackUpData()
        {
            string sourceDir = Path.Combine(mDataDir, "Android");

            string bstUserDataSparse = Path.Combine(sourceDir, "Data.sparsefs");
            string bstSdCardSparse = Path.Combine(sourceDir, "SDCard.sparsefs");

            string bstUserDataVdi = Path.Combine(sourceDir, "Data.vdi");
            string bstSdCardVdi = Path.Combine(sourceDir, "SDCard.vdi");

            long totalByteCount = 0;
            if (Directory.Exists(bstUserDataSparse) && Directory.Exists(bstSdCardSparse))
            {
                totalByteCount += DirSize(new DirectoryInfo(bstSdCardSparse));
                totalByteCount += DirSize(new DirectoryInfo(bstUserDataSparse));
            }
            else if (File.Exists(bstUserDataVdi) && File.Exists(bstSdCardVdi))
            {
                FileInfo userDataEntry = new FileInfo(bstUserDataVdi);
                totalByteCount += userDataEntry.Length;

                FileInfo sdCardEntry = new FileInfo(bstSdCardVdi);
                totalByteCount += sdCardEntry.Length;
            }
            if (installerProperties != null)
            {
                installerProperties.AndroidDataSize = totalByteCount;
            }

            long spaceRequired = 0;
            if (Directory.Exists(bstUserDataSparse) && Directory.Exists(bstSdCardSparse))
            {
                spaceRequired = (long)(totalByteCount * 1.5);
            }
            return spaceRequired;
        }

        /// <summary>
        /// Sizes leftover backups in TEMP, choosing between the sparse and .vdi layouts the same
        /// way as the data directory version, and records the total as AndroidDataSize.
        /// </summary>
        private long SpaceRequiredForBackUpDataInTempIfPresent()
        {
            string tempDir = Environment.GetEnvironmentVariable("TEMP");
            string bstUserDataSparse = Path.Combine(tempDir, "BST_Data.sparsefs_backup");
            string bstSdCardSparse = Path.Combine(tempDir, "BST_SDCard.sparsefs_backup");

            string bstUserDataVdi = Path.Combine(tempDir, "Data.vdi_backup");
            string bstSdCardVdi = Path.Combine(tempDir, "SDCard.vdi_backup");

            // Directory roots such as "C:\" tell whether TEMP and the data directory share a
            // drive.
            string tmpDirRoot = Directory.GetDirectoryRoot(tempDir);
            string dataDirRoot = Directory.GetDirectoryRoot(mDataDir);

            long totalByteCount = 0;
            if (Directory.Exists(bstUserDataSparse) && Directory.Exists(bstSdCardSparse))
            {
                totalByteCount += DirSize(new DirectoryInfo(bstSdCardSparse));
                totalByteCount += DirSize(new DirectoryInfo(bstUserDataSparse));
            }
            else if (File.Exists(bstUserDataVdi) && File.Exists(bstSdCardVdi))
            {
                FileInfo userDataEntry = new FileInfo(bstUserDataVdi);
                totalByteCount += userDataEntry.Length;

                FileInfo sdCardEntry = new FileInfo(bstSdCardVdi);
                totalByteCount += sdCardEntry.Length;
            }
            if (installerProperties != null)
            {
                installerProperties.AndroidDataSize = totalByteCount;
            }

            long spaceRequired = 0;
            // On different drives the backup must be copied, so its full size is required. On the
            // same drive it can be moved, so 0 is required; for example, 3 GB of .vdi backups need
            // 3 GB across drives but fall to the 2 GB floor on the same drive.
            if (!tmpDirRoot.Equals(dataDirRoot, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("The temp root dir {0} and dataDir root dir {1} are NOT same", tmpDirRoot, dataDirRoot);
                spaceRequired = totalByteCount;
            }
            else
            {
                Logger.Info("The temp root dir {0} and dataDir root dir {1} are same will use move operation", tmpDirRoot, dataDirRoot);
            }

            // The sparse layout replaces the drive-based figure with 1.5 times its size whether or
            // not the roots match.
            if (Directory.Exists(bstUserDataSparse) && Directory.Exists(bstSdCardSparse))
            {
                spaceRequired = (long)(totalByteCount * 1.5);
            }
            return spaceRequired;
        }

        /// <summary>
        /// Two separate drive checks both report through bit 3 (value 8), each with its own message
        /// naming the drive.
        /// </summary>
        void CheckDiskSpace(ref string reason, ref int compatibiltyValue)
        {
            try
            {
                Logger.Info("Checking for disk space...");

                // DriveInfo reduces the data directory path to its drive root. A path it can't map
                // to a drive throws, and the catch below then skips both the data and install
                // drive checks.
                DriveInfo driveinfo = new DriveInfo(mDataDir);
                long freeSpace = driveinfo.AvailableFreeSpace;
                long spaceRequired = 0;
                // An upgrade sizes the current Android data; otherwise any leftover backups in
                // TEMP are sized.
                if (installerProperties != null && installerProperties.IsUpgradeScenario)
                {
                    spaceRequired = SpaceRequiredForBackUpData();
                    Logger.Info("the spaceRequired returned is {0}", spaceRequired);
                }
                else
                {
                    spaceRequired = SpaceRequiredForBackUpDataInTempIfPresent();
                    Logger.Info("the spaceRequired returned is {0}", spaceRequired);
                }
                const long TWO_GB_IN_BYTES = 2147483648;
                // 2147483648 bytes is 2 GiB, the minimum demanded for the data drive even when no
                // data exists.
                if (spaceRequired < TWO_GB_IN_BYTES)
                {
                    Logger.Info("setting default space required equal to 2 GB");
                    spaceRequired = TWO_GB_IN_BYTES;
                }

                Logger.Info("the space required is {0}", spaceRequired);
                
                if (freeSpace < spaceRequired)
                {
                    // Rounds up to whole gigabytes for the message. For example, 3221225472 bytes
                    // (1.5 × 2 GiB) shows as 3GB, and 2.5 GiB also shows as 3GB.
                    int spaceReqGB = (int)Math.Ceiling(spaceRequired / (1024.0 * 1024 * 1024));
                    reason += Strings.GetLocalizedString(PreInstallCheckCode.INSUFFICIENT_DISKSPACE.ToString()) + " " + spaceReqGB + "GB in Drive " + driveinfo.Name + "\n";
                    SetBit(ref compatibiltyValue, 3);
                }

                Logger.Info("Checking for disk space in install Dir {0}", mInstallDir);
                var installDriveInfo = new DriveInfo(mInstallDir);
                freeSpace = installDriveInfo.AvailableFreeSpace;
                // 70 × 1024 × 1024 = 73400320 bytes. The product fits in int arithmetic before it
                // widens to long.
                spaceRequired = 70*1024*1024;
                
                if (freeSpace < spaceRequired)
                {
                    // Divides back to 70, which the message reports in MB.
                    int spaceReqMB = (int)spaceRequired / (1024 * 1024);
                    Logger.Info("the install dir does not have space required");
                    reason += Strings.GetLocalizedString(PreInstallCheckCode.INSUFFICIENT_DISKSPACE.ToString()) + " " + spaceReqMB + "MB in Drive " + installDriveInfo.Name + "\n";
                    SetBit(ref compatibiltyValue, 3);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error("Failed to check disk space. err: " + e.ToString());
                Logger.Error("Ignoring disk space check");
            }
        }

        void CheckPhyiscalMemory(ref string reason, ref int compatibiltyValue)
        {
            try
            {
                Logger.Info("Checking for physical memory...");

                // The WMI query result arrives as a string. A value long.Parse can't read throws,
                // which is caught, so the memory check is skipped.
                string physicalMemory = Profile.GetSysInfo("Select TotalPhysicalMemory from Win32_ComputerSystem");
                long totalMemory = long.Parse(physicalMemory);
                const long ONE_GB_IN_BYTES = 1073741824;
                // 1073741824 bytes is 1 GiB. Less memory than that sets bit 4 (value 16).
                if (totalMemory < ONE_GB_IN_BYTES)
                {

                    reason += Strings.GetLocalizedString(PreInstallCheckCode.INSUFFICIENT_PHYSICALMEMORY.ToString()) + "\n";

                    SetBit(ref compatibiltyValue, 4);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error("Failed to check physical memory. err: " + e.ToString());
                Logger.Error("ignoring physical memory check");
            }
        }

        /// <summary>
        /// Nothing is reported when .NET 4.5 or later is found. Without it, bit 9 (value 512) is
        /// set if the OEM requires 4.5 and the OS is not XP. Otherwise, a full .NET 4 install or
        /// .NET 3.5 with a service pack is enough, and lacking both sets bit 8 (value 256).
        /// </summary>
        private void CheckDotNetRequiredSetup(ref string reason, ref int compatibiltyValue, bool checkDotNet4Point5)
        {
            Logger.Info("Checking for dot net support");

            // The using block disposes the NDP key after all three helper lookups have shared it.
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            {
                if (!CheckForDotnet4Point5(ndpKey))
                {
                    if (checkDotNet4Point5 && !Utils.IsOSWinXP())
                    {
                        reason += Strings.GetLocalizedString(PreInstallCheckCode.DOTNET45_REQUIRED.ToString()) + "\n";
                        SetBit(ref compatibiltyValue, 9);
                    }
                    else if (!CheckForDotnet4Full(ndpKey) && !CheckForDotnet3Point5(ndpKey))
                    {
                        reason += Strings.GetLocalizedString(PreInstallCheckCode.DOTNET35_FULLREQUIRED.ToString()) + "\n";
                        SetBit(ref compatibiltyValue, 8);
                    }
                }
            }
        }

        private bool CheckForDotnet4Point5(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dotnet 4.5 installation");
            RegistryKey key = dotnetNDPKey.OpenSubKey(@"v4\Full");
            if (key == null)
            {
                Logger.Error("Machine does not have dot net 4.5 installed");
                return false;
            }

            // The Install value defaults to 0 when absent, which reads as not installed.
            int install = (int)key.GetValue("Install", 0);
            string version = (string)key.GetValue("Version");
            key.Close();
            Version version_obj = new Version(version);
            // Major and minor are tested independently. For example, Version "4.5.51209" passes,
            // while "4.0.30319" fails on minor 0.
            if (install != 1 || version_obj.Major < 4 || version_obj.Minor < 5)
            {
                Logger.Error("Machine does not have dot net 4.5 installed");
                return false;
            }
            Logger.Info("Machine has dot net 4.5 installed");
            return true;
        }

        private bool CheckForDotnet3Point5(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dotnet 3.5 installation");
            RegistryKey key = dotnetNDPKey.OpenSubKey(@"v3.5");
            if (key == null)
            {
                Logger.Error("Machine does not have dot net 3.5 installed");
                return false;
            }

            // Install and SP both default to 0. A base 3.5 install with SP 0 is rejected, so at
            // least service pack 1 is required.
            int install = (int)key.GetValue("Install", 0);
            int sp = (int)key.GetValue("SP", 0);
            key.Close();
            if (install != 1 || sp == 0)
            {
                Logger.Error("Machine does not have dot net 3.5 installed or dot net 3.5 sp greater than 0");
                return false;
            }

            Logger.Info("Machine has dot net 3.5 installed");

            return true;
        }

        private bool CheckForDotnet4Full(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dotnet 4 full installation");
            // Only the presence of the v4\Full key and Install equal to 1 are checked, with no
            // version test, so any full .NET 4.x install satisfies it.
            RegistryKey key = dotnetNDPKey.OpenSubKey(@"v4\Full");
            if (key == null)
            {
                Logger.Error("Machine does not have dot net 4 full installed");
                return false;
            }

            int install = (int)key.GetValue("Install");
            key.Close();
            if (install != 1)
            {
                Logger.Error("Machine does not have dot net 4 full installed");
                return false;
            }

            Logger.Info("Machine has dot net 4 full is installed");

            return true;
        }
    }
}
