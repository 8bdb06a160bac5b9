/*
 * Gathers the installer's machine-level helpers: a single-instance check, OS and memory facts, and
 * runs of the GL check, netsh, regsvr32 and the block device tool. It also covers registry reads
 * and writes under HKEY_LOCAL_MACHINE, plus small URL and folder helpers. Each external tool
 * except the GL check goes through RunProcess, which waits with no timeout and returns the exit
 * code; callers log that code or turn it into a bool. Registry reads go through GetRegistryString,
 * which yields an empty string for a missing key or value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    public static class Utils
    {
        // The cloud codes are kept outside RegBasePath, so that they outlive the removal of a previous version.
        private const string CodesBackupRegPath = @"Software\BrilaLixCodes";
        /// <summary>
        /// The two local ports that ReserveHTTPPorts opens to every user through netsh.
        /// </summary>
        private static readonly int[] sHttpPorts = new int[] { 2861, 2871 };
        /// <summary>
        /// Static, so the open file and its lock stay referenced after IsAlreadyRunning returns.
        /// </summary>
        private static FileStream sLockFile;

        #region process and machine
        // Mono's named mutexes are seen by their own process only, so the lock is also taken on a file in the
        // machine's temp folder (fcntl lock under Mono, LockFile on Windows), held for the life of the process.
        public static bool IsAlreadyRunning(string name, out Mutex lck)
        {
            bool created;
            // The mutex is requested as owned. When it already existed, the caller receives it
            // without ownership and the method returns true. The out parameter lets the caller
            // keep the mutex referenced for as long as it runs.
            lck = new Mutex(true, name, out created);
            if (!created)
            {
                return true;
            }
            try
            {
                // For the name Global\BrilaLixInstallerLock, the file is
                // Global_BrilaLixInstallerLock.lock in the temp folder.
                sLockFile = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                // Locking the first byte throws IOException when another process already holds
                // that lock, which is read as already running.
                sLockFile.Lock(0, 1);
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        public static bool IsOSWinXP()
        {
            OperatingSystem os = Environment.OSVersion;
            // Matches every NT 5.x version.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5;
        }

        public static bool IsOs64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static bool GetOSInfo(out string name, out string servicePack, out string arch)
        {
            OperatingSystem os = Environment.OSVersion;
            Version v = os.Version;
            if (os.Platform != PlatformID.Win32NT)
            {
                name = os.Platform.ToString();
            }
            else if (v.Major == 5)
            {
                name = "XP";
            }
            else if (v.Major == 6)
            {
                // Minors 0 to 2 pick VISTA, 7 and 8, and any higher minor is clamped to index 3,
                // which is 8.1. A major of 10 or more falls to the next branch and is named by its
                // number, e.g. 10.
                name = new string[] { "VISTA", "7", "8", "8.1" }[Math.Min(v.Minor, 3)];
            }
            else
            {
                name = v.Major.ToString();
            }
            // All digits of the service pack text are kept: Service Pack 3 gives 3, and an empty
            // text gives 0.
            servicePack = new string(os.ServicePack.Where(char.IsDigit).ToArray());
            if (servicePack == "")
            {
                servicePack = "0";
            }
            arch = IsOs64Bit() ? "x64" : "x86";
            // Every path returns true.
            return true;
        }

        public static int GetAndroidVMMemory()
        {
            int physicalMB = (int)(new ComputerInfo().TotalPhysicalMemory / (1024 * 1024));
            // Half the physical memory in MB, held between 768 and 2048: 8192 MB gives 2048, 3000
            // MB gives 1500, and 1024 MB gives 768.
            return Math.Max(768, Math.Min(2048, physicalMB / 2));
        }

        public static bool CheckSupportedGlRenderMode(out int mode, out string vendor, out string renderer, out string version, string folder)
        {
            // These defaults remain when the tool prints no matching line or cannot start.
            mode = -1;
            vendor = renderer = version = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(folder, "HD-GLCheck.exe"));
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                using (Process proc = Process.Start(psi))
                {
                    // Output is read to the end before WaitForExit, so a full pipe cannot block
                    // the child while this waits on it.
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    Logger.Info("GL check exited with {0}", proc.ExitCode);
                    foreach (string line in output.Split('\n'))
                    {
                        int i = line.IndexOf('=');
                        string value = i > 0 ? line.Substring(i + 1).Trim() : "";
                        switch (i > 0 ? line.Substring(0, i).Trim() : "")
                        {
                            // int.Parse throws on a non-number, which the catch below turns into
                            // false.
                            case "GlRenderMode": mode = int.Parse(value); break;
                            case "Vendor": vendor = value; break;
                            case "Renderer": renderer = value; break;
                            case "Version": version = value; break;
                        }
                    }
                    // The parsed values are kept even when a non-zero exit code makes the result
                    // false.
                    return proc.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("GL check could not run: {0}", ex.Message);
                return false;
            }
        }

        // netsh exits non-zero when a port is reserved already, which is no failure. Where there is no netsh
        // (no HTTP.sys, as under Mono) there is nothing to reserve: that is logged and the install goes on.
        public static bool ReserveHTTPPorts()
        {
            foreach (int port in sHttpPorts)
            {
                try
                {
                    // The SDDL grants generic execute to Everyone (WD), so processes without admin
                    // rights may listen on the port.
                    int exitCode = RunProcess("netsh", string.Format("http add urlacl url=http://*:{0}/ sddl=D:(A;;GX;;;WD)", port));
                    Logger.Info("netsh urlacl for port {0} exited with {1}", port, exitCode);
                }
                catch (Win32Exception ex)
                {
                    Logger.Error("netsh could not run, port {0} not reserved: {1}", port, ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to reserve port {0}: {1}", port, ex.ToString());
                    // Any other exception stops the loop, so later ports are not tried.
                    return false;
                }
            }
            return true;
        }

        // unregisters the COM servers that HD-Proxy.dll registered
        public static void DeregisterComComponents(string installDir)
        {
            // /s suppresses dialogs and /u unregisters; the exit code is only logged, never acted
            // on.
            int exitCode = RunProcess("regsvr32", string.Format("/s /u \"{0}\"", Path.Combine(installDir, "HD-Proxy.dll")));
            Logger.Info("regsvr32 /u exited with {0}", exitCode);
        }

        private static int RunProcess(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Process.Start throws Win32Exception when the file cannot be found or run.
            // WaitForExit has no timeout, so a tool that never exits blocks the caller.
            using (Process proc = Process.Start(psi))
            {
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }
        #endregion

        #region block device tool
        public static bool ConvertSparseToVdi(string blockDeviceTool, string src, string dst, string uuid)
        {
            return RunBlockDeviceTool(blockDeviceTool, "sparse2vdi", src, dst, uuid);
        }

        // isFlatFile: the old images are flat .fs files, else sparsefs folders
        public static bool UpgradeAndroidUserData(string dataSrc, string sdCardSrc, string dataDst, string sdCardDst, bool isFlatFile)
        {
            string tool = Path.Combine(GetInstallDir(), "HD-BlockDeviceTool.exe");
            string mode = isFlatFile ? "fs2vdi" : "sparse2vdi";
            // && stops at the first failure: when the data image fails, the SD card image is not
            // converted.
            return RunBlockDeviceTool(tool, mode, dataSrc, dataDst, Strings.DataVdiUUID) &&
                RunBlockDeviceTool(tool, mode, sdCardSrc, sdCardDst, Strings.SDCardVdiUUID);
        }

        public static bool UpgradeAndroidFiles(string rootSrc, string prebundledSrc, string rootDst, string prebundledDst, bool isFlatFile)
        {
            string tool = Path.Combine(GetInstallDir(), "HD-BlockDeviceTool.exe");
            string mode = isFlatFile ? "fs2vdi" : "sparse2vdi";
            // These images get an empty UUID; RunBlockDeviceTool trims the trailing space this
            // leaves in the arguments.
            return RunBlockDeviceTool(tool, mode, rootSrc, rootDst, "") &&
                RunBlockDeviceTool(tool, mode, prebundledSrc, prebundledDst, "");
        }

        private static bool RunBlockDeviceTool(string tool, string mode, string src, string dst, string uuid)
        {
            try
            {
                // The arguments are the mode, the quoted source, the quoted destination and the
                // UUID, as in sparse2vdi "a" "b" x. With an empty UUID, TrimEnd drops the trailing
                // space.
                int exitCode = RunProcess(tool, string.Format("{0} \"{1}\" \"{2}\" {3}", mode, src, dst, uuid).TrimEnd());
                Logger.Info("{0} {1} {2} -> {3} exited with {4}", tool, mode, src, dst, exitCode);
                return exitCode == 0;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not run {0}: {1}", tool, ex.Message);
                return false;
            }
        }
        #endregion

        #region registry
        internal static string GetRegistryString(string path, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                // An absent key or value gives ""; a DWORD value comes back as its decimal text.
                object value = key == null ? null : key.GetValue(name);
                return value == null ? "" : value.ToString();
            }
        }

        public static string GetInstallDir()
        {
            return GetRegistryString(Strings.RegBasePath, "InstallDir");
        }

        public static string GetDataDir()
        {
            return GetRegistryString(Strings.RegBasePath, "DataDir");
        }

        public static string GetGameManagerPreviousVersionDir()
        {
            return GetRegistryString(Strings.GMOldBasePath, "InstallDir");
        }

        public static void SetEngineRegistry(string engine)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath))
            {
                key.SetValue("Engine", engine);
            }
        }

        public static string GetUserGUID()
        {
            Guid guid;
            bool isNew;
            // The first call creates and stores a GUID, so later calls return the same one; isNew
            // is not used here.
            Interop.UUID.GetGuidAndMakeBackup(out guid, out isNew);
            return guid.ToString();
        }

        public static void BackUpCaCode(string caCode)
        {
            BackUpCode("caCode", caCode);
        }

        public static void BackUpPCode(string pCode)
        {
            BackUpCode("pCode", pCode);
        }

        public static void BackUpCaSelector(string caSelector)
        {
            BackUpCode("caSelector", caSelector);
        }

        private static void BackUpCode(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CodesBackupRegPath))
            {
                if (value == null)
                {
                    // A null value deletes the backed-up code, and false keeps a missing value
                    // from throwing.
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        // The codes a previous version had (backed up before it was removed); pcd stands in for a missing pCode.
        // The country is the region of the language (e.g. en-US), else the machine's region.
        public static void GetCodesAndCountryInfo(out string caCode, out string pCode, out string country,
            out string caSelector, out string noDroidG, string lang, string pcd)
        {
            caCode = GetRegistryString(CodesBackupRegPath, "caCode");
            pCode = GetRegistryString(CodesBackupRegPath, "pCode");
            if (pCode == "")
            {
                // A null pcd becomes "", so pCode is never null.
                pCode = pcd ?? "";
            }
            caSelector = GetRegistryString(CodesBackupRegPath, "caSelector");
            // noDroidG is always empty here.
            noDroidG = "";
            int i = lang.IndexOf('-');
            // Everything after the first dash is taken: en-US gives US. A tag with no dash, such
            // as en, falls back to the current region's two-letter code.
            country = i < 0 ? RegionInfo.CurrentRegion.TwoLetterISORegionName : lang.Substring(i + 1);
            Logger.Info("caCode: {0}, pCode: {1}, country: {2}, caSelector: {3}", caCode, pCode, country, caSelector);
        }
        #endregion

        #region urls, files and stats
        public static string GetHostUrl()
        {
            return Oem.Instance.CloudBaseUrl;
        }

        public static string GetInstallStatsUrl()
        {
            return Strings.ChannelsUrl + "/" + Strings.BsInstallStatsUrl;
        }

        // machine facts only; the callers add the install's own keys
        public static Dictionary<string, string> GetUserData()
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("os", Environment.OSVersion.VersionString);
            data.Add("oem", Oem.Instance.OEM);
            return data;
        }

        public static string GetFileURI(string path)
        {
            // A relative path is first resolved against the current directory, and characters such
            // as spaces are percent-escaped in the resulting file URI.
            return new Uri(Path.GetFullPath(path)).AbsoluteUri;
        }

        public static void CopyRecursive(string srcDir, string dstDir)
        {
            Directory.CreateDirectory(dstDir);
            foreach (string file in Directory.GetFiles(srcDir))
            {
                // Existing files are overwritten; files already in the destination but absent from
                // the source are left in place.
                File.Copy(file, Path.Combine(dstDir, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(srcDir))
            {
                // Each subfolder recurses into a destination of the same name, which that call
                // creates first.
                CopyRecursive(dir, Path.Combine(dstDir, Path.GetFileName(dir)));
            }
        }

        public static bool IsDirectoryEmpty(string dir)
        {
            // Stops at the first entry found; a missing folder throws rather than counting as
            // empty.
            return !Directory.EnumerateFileSystemEntries(dir).Any();
        }
        #endregion
    }
}
