/*
 * Collects the static helpers the installer steps call: ending product processes and starting
 * services, backing up, restoring and deleting the product's HKLM registry trees, moving and
 * deleting folders, granting permissions, writing shell shortcuts and notifying a parent window.
 * The registry backup is a full copy under RegBackupPath that RestoreRegistry copies back and
 * DeleteBackUpPostUpgrade removes, so backup and restore must be given the same relative path.
 * Many helpers catch and log their own exceptions, some of them returning false. Others, such as
 * DeleteDirectory, MoveFile, RunCmd and the registry deletions, let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    internal static class InstallerUtils
    {
        #region Private Members
        /// <summary>
        /// Root of the registry backups. BackUpRegFile appends the backed-up key's own path, so
        /// Software\BrilaLix would be stored at Software\BrilaLixBackup\Software\BrilaLix.
        /// </summary>
        const string RegBackupPath = @"Software\BrilaLixBackup";
        /// <summary>
        /// Holds the GenerateId DWORD that the installer's Main reads and rewrites on every run.
        /// </summary>
        const string GuidRegPath = @"Software\BrilaLixGuid";
        const string UninstallRegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        const string ControlPanelRegPath = UninstallRegPath + @"\BrilaLix";
        /// <summary>
        /// Shown in the uninstall entry, and also used to recognise the product's MSI entries by
        /// their DisplayName.
        /// </summary>
        const string ProductName = "BrilaLix App Player";
        const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019;
        const int CSIDL_COMMON_STARTMENU = 0x0016;
        const uint WM_COPYDATA = 0x004A;
        /// <summary>
        /// One above WM_USER (0x0400), a private message number that the receiving window has to
        /// handle.
        /// </summary>
        const uint WM_UPGRADE_FAILED = 0x0400 + 1;

        /// <summary>
        /// Killed in this order by QuitBrilalixHard; the entries are process names without the .exe
        /// extension.
        /// </summary>
        static readonly string[] sProductProcesses = { "HD-Frontend", "HD-Agent", "HD-StartLauncher", "HD-ApkHandler",
            "HD-Updater", "HD-LogRotatorService", "HD-Service", "HD-Plus-Service", "HD-QuitMultiInstance", "BrilaLix" };

        // the per-user folder used where the platform has no common one (Mono answers "" for those)
        static readonly Dictionary<int, Environment.SpecialFolder> sUserFolders = new Dictionary<int, Environment.SpecialFolder>
        {
            { CSIDL_COMMON_DESKTOPDIRECTORY, Environment.SpecialFolder.DesktopDirectory },
            { CSIDL_COMMON_STARTMENU, Environment.SpecialFolder.StartMenu },
            { 0x002e, Environment.SpecialFolder.MyDocuments },
            { 0x0036, Environment.SpecialFolder.MyPictures }
        };

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool ChangeWindowMessageFilter(uint msg, uint dwFlag);
        #endregion

        #region Public Members
        // OEM -> { window class, window title } of the OEM's parent application
        public static Dictionary<string, string[]> sOemWindowMapper = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "gamemanager", new string[] { "BrilaLixGameManagerWindow", "BrilaLix" } }
        };

        /// <summary>
        /// Only standard output is captured; standard error is not redirected.
        /// </summary>
        public class CmdRes
        {
            public string StdOut;
            public int ExitCode;
        }
        #endregion

        #region Processes
        /// <summary>
        /// Forces each listed process down without a clean shutdown, one name at a time; a process
        /// that cannot be killed is logged and skipped.
        /// </summary>
        public static void QuitBrilalixHard()
        {
            Logger.Info("QuitBrilalixHard start");
            foreach (string name in sProductProcesses)
            {
                KillProcesses(name);
            }
            Logger.Info("QuitBrilalixHard end");
        }

        public static void KillComServer()
        {
            KillProcesses("BstkSVC");
        }

        /// <summary>
        /// Each matching process is killed and given up to 5 seconds to exit. A timeout is not
        /// detected, so the method can return while a process is still ending. A process that exits
        /// on its own between listing and Kill throws, and that is only logged.
        /// </summary>
        static void KillProcesses(string name)
        {
            foreach (Process proc in Process.GetProcessesByName(name))
            {
                try
                {
                    Logger.Info("Killing {0} ({1})", name, proc.Id);
                    proc.Kill();
                    proc.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not kill {0}: {1}", name, ex.Message);
                }
            }
        }

        /// <summary>
        /// Standard output is read to the end before WaitForExit, because waiting first could
        /// deadlock once the child fills the pipe buffer. A file that cannot be started throws from
        /// Start to the caller.
        /// </summary>
        public static CmdRes RunCmd(string file, string args)
        {
            Logger.Info("RunCmd: {0} {1}", file, args);
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = file;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.Start();
                CmdRes res = new CmdRes();
                res.StdOut = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                res.ExitCode = proc.ExitCode;
                Logger.Info("{0} exited with {1}", file, proc.ExitCode);
                return res;
            }
        }

        /// <summary>
        /// Starts the service only when it is not already running, then waits up to 30 seconds for
        /// Running. A missing service, a failed start or a timed-out wait all end in the catch and
        /// return false.
        /// </summary>
        public static bool StartService(string name)
        {
            Logger.Info("StartService {0}", name);
            try
            {
                using (ServiceController sc = new ServiceController(name))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                    }
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not start service {0}: {1}", name, ex.ToString());
                return false;
            }
        }
        #endregion

        #region Registry
        // deleteOtherKeys: also the keys the install writes outside RegBasePath
        public static void DeleteBrilalixRegistry(bool deleteOtherKeys = true)
        {
            Logger.Info("DeleteBrilalixRegistry deleteOtherKeys: {0}", deleteOtherKeys);
            Registry.LocalMachine.DeleteSubKeyTree(Strings.RegBasePath, false);
            if (deleteOtherKeys)
            {
                Registry.ClassesRoot.DeleteSubKeyTree("Brilalix.Apk", false);
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (run != null)
                    {
                        run.DeleteValue("BrilaLix Agent", false);
                    }
                }
            }
        }

        // the 32-bit view's key, which SymlinkCreator links to the 64-bit one
        public static void DeleteRegistrySymlinkIfPresent()
        {
            // Opened through the 64-bit view so that Software\Wow6432Node is reached as a real key
            // rather than through redirection.
            using (RegistryKey wow = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"Software\Wow6432Node", true))
            {
                if (wow != null && wow.OpenSubKey("BrilaLix") != null)
                {
                    Logger.Info("Deleting registry symlink");
                    wow.DeleteSubKeyTree("BrilaLix");
                }
            }
        }

        /// <summary>
        /// Adds FullControl for BUILTIN\Users with ContainerInherit and InheritOnly, so the rule
        /// reaches every subkey but not the product key itself.
        /// </summary>
        public static void GrantBrilalixRegistrySubKeyFullAccess()
        {
            GrantRegistryAccess(Strings.RegBasePath, WellKnownSidType.BuiltinUsersSid, PropagationFlags.InheritOnly);
        }

        /// <summary>
        /// Everyone gets FullControl on the key itself and, through ContainerInherit, on its
        /// subkeys.
        /// </summary>
        public static void GrantAllAccessPermission(string path)
        {
            GrantRegistryAccess(path, WellKnownSidType.WorldSid, PropagationFlags.None);
        }

        /// <summary>
        /// The rule is added to the existing ACL, not in place of it. For a key that does not
        /// exist, OpenSubKey returns null and the resulting exception is logged rather than thrown.
        /// </summary>
        static void GrantRegistryAccess(string path, WellKnownSidType sid, PropagationFlags propagation)
        {
            Logger.Info("Granting full access on {0} to {1}", path, sid);
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    RegistrySecurity rs = key.GetAccessControl();
                    rs.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(sid, null), RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit, propagation, AccessControlType.Allow));
                    key.SetAccessControl(rs);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not grant access on {0}: {1}", path, ex.Message);
            }
        }

        public static bool BackUpRegFile(string path)
        {
            Logger.Info("BackUpRegFile {0}", path);
            return CopyRegistryTree(path, RegBackupPath + @"\" + path);
        }

        public static bool BackUpRegistryExists(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegBackupPath + @"\" + path))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Overwrites the live key with the backup; the backup itself stays until
        /// DeleteBackUpPostUpgrade removes it.
        /// </summary>
        public static bool RestoreRegistry(string path)
        {
            Logger.Info("RestoreRegistry {0}", path);
            return CopyRegistryTree(RegBackupPath + @"\" + path, path);
        }

        // replaces HKLM dst by a copy of HKLM src
        static bool CopyRegistryTree(string src, string dst)
        {
            try
            {
                using (RegistryKey srcKey = Registry.LocalMachine.OpenSubKey(src))
                {
                    if (srcKey == null)
                    {
                        Logger.Error("Registry key {0} does not exist", src);
                        return false;
                    }
                    Registry.LocalMachine.DeleteSubKeyTree(dst, false);
                    using (RegistryKey dstKey = Registry.LocalMachine.CreateSubKey(dst))
                    {
                        CopyKey(srcKey, dstKey);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not copy registry {0} to {1}: {2}", src, dst, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Copies every value with its original kind, keeping expandable strings unexpanded so
        /// %VAR% references are stored as written, then recurses into each subkey. The unnamed
        /// default value is among GetValueNames and is copied too.
        /// </summary>
        static void CopyKey(RegistryKey src, RegistryKey dst)
        {
            foreach (string name in src.GetValueNames())
            {
                dst.SetValue(name, src.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), src.GetValueKind(name));
            }
            foreach (string name in src.GetSubKeyNames())
            {
                using (RegistryKey s = src.OpenSubKey(name), d = dst.CreateSubKey(name))
                {
                    CopyKey(s, d);
                }
            }
        }

        /// <summary>
        /// Builds the Add/Remove Programs entry from the installed folder and the Version under the
        /// product key, so it must run after both are written; a missing product key makes bsKey
        /// null and returns false. The uninstall command is quoted because the install path may
        /// contain spaces.
        /// </summary>
        public static bool CreateControlPanelRegistry()
        {
            Logger.Info("CreateControlPanelRegistry start");
            try
            {
                string installDir = Utils.GetInstallDir().TrimEnd('\\');
                string version;
                using (RegistryKey bsKey = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
                {
                    version = (string)bsKey.GetValue("Version", "");
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ControlPanelRegPath))
                {
                    key.SetValue("DisplayName", ProductName);
                    key.SetValue("DisplayVersion", version);
                    key.SetValue("Publisher", "BrilaLix");
                    key.SetValue("InstallLocation", installDir);
                    key.SetValue("DisplayIcon", Path.Combine(installDir, "ProductLogo.ico"));
                    key.SetValue("UninstallString", "\"" + Path.Combine(installDir, "HD-Uninstaller.exe") + "\"");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not create control panel registry: {0}", ex.ToString());
                return false;
            }
        }

        public static void DeleteControlPanelRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ControlPanelRegPath, false);
        }

        // an MSI install names its entry by the product code: "{...}"
        public static void DeleteMSIEntryInRegistryIfExists()
        {
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallRegPath, true))
            {
                if (uninstall == null)
                {
                    return;
                }
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    bool isProductMsi;
                    using (RegistryKey entry = uninstall.OpenSubKey(name))
                    {
                        isProductMsi = name.StartsWith("{") && ProductName.Equals(entry.GetValue("DisplayName"));
                    }
                    if (isProductMsi)
                    {
                        Logger.Info("Deleting MSI entry {0}", name);
                        uninstall.DeleteSubKeyTree(name);
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 when the key or the value is missing; the value is read as the DWORD that
        /// SetGenerateIdValue writes.
        /// </summary>
        public static int GetPreviousGenerateIdValue()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GuidRegPath))
            {
                return key == null ? 0 : (int)key.GetValue("GenerateId", 0);
            }
        }

        public static void SetGenerateIdValue(int value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GuidRegPath))
            {
                key.SetValue("GenerateId", value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Splits the space-separated BootParameters value into name=value pairs at the first '='
        /// only, so "caSelector=a=b" yields "a=b". Names match case-sensitively, and an absent key
        /// or parameter leaves that output as an empty string.
        /// </summary>
        public static void GetCaAndPCodesNCaSelector(out string caCode, out string pCode, out string caSelector)
        {
            caCode = pCode = caSelector = "";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.AndroidKeyBasePath))
            {
                string bootParams = key == null ? "" : (string)key.GetValue("BootParameters", "");
                foreach (string param in bootParams.Split(' '))
                {
                    string[] pair = param.Split(new char[] { '=' }, 2);
                    if (pair[0] == "caCode")
                        caCode = pair[1];
                    else if (pair[0] == "pcode")
                        pCode = pair[1];
                    else if (pair[0] == "caSelector")
                        caSelector = pair[1];
                }
            }
        }
        #endregion

        #region Files
        /// <summary>
        /// When the destination does not exist, a plain Directory.Move is used, which works only
        /// within one volume. Otherwise the contents are merged into the destination and the source
        /// is removed. Any failure is logged and returns false, possibly after part of the merge
        /// has been done.
        /// </summary>
        public static bool MoveDirectory(string src, string dst)
        {
            Logger.Info("MoveDirectory {0} -> {1}", src, dst);
            try
            {
                if (!Directory.Exists(dst))
                {
                    Directory.Move(src, dst);
                    return true;
                }
                // the destination already holds files: merge into it
                Utils.CopyRecursive(src, dst);
                Directory.Delete(src, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("MoveDirectory failed: {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// File.Move refuses an existing destination, so it is deleted first; if the move then
        /// fails, the old destination is already gone.
        /// </summary>
        public static void MoveFile(string src, string dst)
        {
            Logger.Info("MoveFile {0} -> {1}", src, dst);
            if (File.Exists(dst))
            {
                File.Delete(dst);
            }
            File.Move(src, dst);
        }

        /// <summary>
        /// Tries a move first. If that throws, it copies instead, but only when the data drive has
        /// more free space than AndroidDataSize. A copy leaves the source in place. Returns false
        /// when the space check fails or the copy throws.
        /// </summary>
        public static bool FileMoveThenCopy(string src, string dst, InstallerProperties installerProperties)
        {
            try
            {
                MoveFile(src, dst);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Info("Move failed, trying copy: {0}", ex.Message);
            }
            try
            {
                if (CheckSpaceAvailableForCopy(installerProperties))
                {
                    File.Copy(src, dst, true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Copy failed: {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// The check is strictly greater, so exactly equal free space fails. Free bytes are read
        /// from the root of DataDir and compared with AndroidDataSize as it stands.
        /// </summary>
        public static bool CheckSpaceAvailableForCopy(InstallerProperties installerProperties)
        {
            long free = new DriveInfo(Path.GetPathRoot(installerProperties.DataDir)).AvailableFreeSpace;
            Logger.Info("Free space {0}, needed {1}", free, installerProperties.AndroidDataSize);
            return free > installerProperties.AndroidDataSize;
        }

        // a missing folder is no error
        public static void DeleteDirectory(string path)
        {
            // Deletion is recursive; a locked or read-only file throws to the caller.
            if (Directory.Exists(path))
            {
                Logger.Info("Deleting {0}", path);
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Deletes the install, data and game-manager folders in that order; an exception stops the
        /// remaining deletions.
        /// </summary>
        public static void DeleteBrilaLixFolders(string installDir, string dataDir, string gameManagerDir)
        {
            DeleteDirectory(installDir);
            DeleteDirectory(dataDir);
            DeleteDirectory(gameManagerDir);
        }

        /// <summary>
        /// If a folder deletion throws, the registry backup is not removed either.
        /// </summary>
        public static void DeleteBackUpPostUpgrade(string backupInstallDir, string backupDataDir, string backupGameManagerDir)
        {
            try
            {
                DeleteBrilaLixFolders(backupInstallDir, backupDataDir, backupGameManagerDir);
                Registry.LocalMachine.DeleteSubKeyTree(RegBackupPath, false);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not delete the backups: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// The origin is cleared first so the move does not merge into stale content. When that
        /// fails, the backup is left untouched and false is returned.
        /// </summary>
        public static bool MoveBackUpFoldersToOrigin(string backupDir, string originDir)
        {
            Logger.Info("MoveBackUpFoldersToOrigin {0} -> {1}", backupDir, originDir);
            try
            {
                DeleteDirectory(originDir);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not delete {0}: {1}", originDir, ex.ToString());
                return false;
            }
            return MoveDirectory(backupDir, originDir);
        }

        /// <summary>
        /// Returns only the last path segment: "C:\X\Data" gives "Data".
        /// </summary>
        public static string GetDir(string path)
        {
            return new DirectoryInfo(path).Name;
        }

        public static bool SetFolderPermissions(string dir)
        {
            return GrantDirectoryAccess(dir, WellKnownSidType.WorldSid);
        }

        public static void ModifyDirectoryPermissionsForEveryone(string dir)
        {
            GrantDirectoryAccess(dir, WellKnownSidType.WorldSid);
        }

        public static void ModifyDirectoryPermissionsForAllUsers(string dir)
        {
            GrantDirectoryAccess(dir, WellKnownSidType.BuiltinUsersSid);
        }

        /// <summary>
        /// Adds FullControl with container and object inheritance, so the folder, its subfolders
        /// and its files all get the rule; existing rules stay.
        /// </summary>
        static bool GrantDirectoryAccess(string dir, WellKnownSidType sid)
        {
            Logger.Info("Granting full access on {0} to {1}", dir, sid);
            try
            {
                DirectorySecurity ds = Directory.GetAccessControl(dir);
                ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(dir, ds);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not grant access on {0}: {1}", dir, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the running user's TEMP folder; the installer's Init opens its log here before
        /// anything else.
        /// </summary>
        public static string GetInstallerLogPath()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "BrilaLix-Installer.log");
        }

        /// <summary>
        /// CSIDL numbers equal the matching Environment.SpecialFolder values, so the cast picks
        /// CommonStartMenu for CSIDL_COMMON_STARTMENU. An empty result falls back to the per-user
        /// folder from sUserFolders. If that is also empty or unmapped, the roaming ApplicationData
        /// folder is used.
        /// </summary>
        public static string GetFolderPath(int csidl)
        {
            string path = Environment.GetFolderPath((Environment.SpecialFolder)csidl);
            Environment.SpecialFolder userFolder;
            if (path == "" && sUserFolders.TryGetValue(csidl, out userFolder))
            {
                path = Environment.GetFolderPath(userFolder);
            }
            return path != "" ? path : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
        #endregion

        #region Shell
        // a .lnk (MS-SHLLINK): header, LinkInfo with LocalBasePath, working dir and icon strings
        public static bool CreateShorcut(string target, string linkPath, string icon)
        {
            Logger.Info("CreateShorcut {0} -> {1}", linkPath, target);
            try
            {
                // The link's folder is created first, and File.Create then overwrites any existing
                // link.
                Directory.CreateDirectory(Path.GetDirectoryName(linkPath));
                // The target is encoded in the system ANSI code page with two NULs appended, and
                // its byte length feeds the size fields written below.
                byte[] basePath = Encoding.Default.GetBytes(target + "\0\0");
                using (BinaryWriter w = new BinaryWriter(File.Create(linkPath)))
                {
                    // BinaryWriter writes each int literal as four little-endian bytes and the
                    // (byte)0 as one, so the literal types fix the layout.
                    w.Write(0x4C);
                    w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                    w.Write(0x2 | 0x10 | 0x40 | 0x80);
                    w.Write(0x20);
                    w.Write(new byte[32]);
                    w.Write(1);
                    w.Write(new byte[12]);
                    w.Write(0x1C + 0x11 + basePath.Length);
                    w.Write(0x1C);
                    w.Write(1);
                    w.Write(0x1C);
                    w.Write(0x1C + 0x11);
                    w.Write(0);
                    w.Write(0x1C + 0x11 + basePath.Length - 1);
                    w.Write(0x11);
                    w.Write(3);
                    w.Write(0);
                    w.Write(0x10);
                    w.Write((byte)0);
                    w.Write(basePath);
                    // The working directory and the icon path follow as counted UTF-16 strings,
                    // and four zero bytes close the file.
                    WriteLinkString(w, Path.GetDirectoryName(target));
                    WriteLinkString(w, icon);
                    w.Write(0);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not create shortcut {0}: {1}", linkPath, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Writes the character count as a 16-bit value, then the UTF-16 bytes, with no terminator.
        /// </summary>
        static void WriteLinkString(BinaryWriter w, string s)
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>
        /// Programs under the common start menu, or under the per-user fallback that GetFolderPath
        /// chooses.
        /// </summary>
        static string StartMenuPrograms
        {
            get { return Path.Combine(GetFolderPath(CSIDL_COMMON_STARTMENU), "Programs"); }
        }

        // copies the desktop shortcut of that name (or path) into the start menu
        public static void CreateStartMenuShortcut(string shortcut)
        {
            try
            {
                string desktopLink = Path.Combine(GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY), shortcut);
                Directory.CreateDirectory(StartMenuPrograms);
                File.Copy(desktopLink, Path.Combine(StartMenuPrograms, Path.GetFileName(desktopLink)), true);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not create start menu shortcut {0}: {1}", shortcut, ex.ToString());
            }
        }

        public static void DeleteStartLauncherShortcut(string name)
        {
            DeleteFileIfPresent(Path.Combine(GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY), name));
        }

        public static void DeleteStartMenuShortcut(string name)
        {
            DeleteFileIfPresent(Path.Combine(StartMenuPrograms, name));
        }

        static void DeleteFileIfPresent(string path)
        {
            if (File.Exists(path))
            {
                Logger.Info("Deleting {0}", path);
                File.Delete(path);
            }
        }

        // a desktop shortcut to the user's app library
        public static void CreateLibrary(string installDir, string dataDir)
        {
            CreateShorcut(Path.Combine(dataDir, @"UserData\Library"), Path.Combine(GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY), "Apps.lnk"),
                Path.Combine(installDir, "ProductLogo.ico"));
        }
        #endregion

        #region Other
        // recover mode: keep the user's data for the install that follows, then remove the product
        public static void UninstallPreviousVersion()
        {
            Logger.Info("UninstallPreviousVersion start");
            QuitBrilalixHard();
            string dataDir = Utils.GetDataDir().TrimEnd('\\');
            if (dataDir != "")
            {
                BSData bsData = new BSData();
                if (!bsData.PreserveAndroidUserData(dataDir))
                {
                    Logger.Error("Could not keep the android data");
                }
                bsData.PreserveGadgerUserData(dataDir);
            }
            new BrilalixServices(null).UninstallBrilalixServices();
            DeleteBrilalixRegistry();
            Logger.Info("UninstallPreviousVersion end");
        }

        // a 16:9 guest; the window fills 80% of the working area at that ratio
        public static void GetScreenResolution(out int windowWidth, out int windowHeight, out int guestWidth, out int guestHeight)
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            guestWidth = 1280;
            guestHeight = 720;
            windowWidth = Math.Min(area.Width * 4 / 5, area.Height * 4 / 5 * 16 / 9);
            windowHeight = windowWidth * 9 / 16;
            Logger.Info("Window {0}x{1}, guest {2}x{3}", windowWidth, windowHeight, guestWidth, guestHeight);
        }

        /// <summary>
        /// Checked in this order, so a partial upgrade wins over an upgrade. Main clears
        /// IsUpgradeScenario in recover mode, which lets "recover" be reported.
        /// </summary>
        public static string GetInstallType(InstallerProperties installerProperties)
        {
            if (installerProperties.IsPartialUpgrade)
                return "partial-upgrade";
            if (installerProperties.IsUpgradeScenario)
                return "upgrade";
            if (installerProperties.IsRecoverMode)
                return "recover";
            return "ti-install";
        }

        /// <summary>
        /// Flag 1 adds WM_COPYDATA to the process's message filter, so lower-integrity processes
        /// can still send it to this process's windows; the result is only logged.
        /// </summary>
        public static void AddMessagingSupport()
        {
            Logger.Info("AddMessagingSupport: {0}", ChangeWindowMessageFilter(WM_COPYDATA, 1));
        }

        /// <summary>
        /// FindWindow needs the class and the title to match; with no match nothing is sent.
        /// SendMessage waits until the parent's window procedure has handled the message.
        /// </summary>
        public static void NotifyUpgradeFailedToParentWindow(string windowClass, string title)
        {
            IntPtr hWnd = FindWindow(windowClass, title);
            Logger.Info("NotifyUpgradeFailedToParentWindow: window {0}", hWnd);
            if (hWnd != IntPtr.Zero)
            {
                SendMessage(hWnd, WM_UPGRADE_FAILED, IntPtr.Zero, IntPtr.Zero);
            }
        }
        #endregion
    }
}
