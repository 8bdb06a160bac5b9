/*
 * Runs the installer's startup. It sets up logging and crash handlers, takes a single-instance
 * lock and decides from the registry whether this is a fresh install, an upgrade or a partial
 * upgrade. It then parses the command line, resolves the install and data folders, hands an
 * InstallerProperties object to InstallerUi and runs the Windows Forms message loop. One
 * InstallerProperties instance is filled step by step by the helpers below and is shared with the
 * UI and the failure reports, so the order of steps in Main matters: later steps read flags that
 * earlier ones set. A failed check ends the process through Environment.Exit with an error code,
 * most of them after reporting the failure.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using BrilaLix.hyperDroid.Common;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Net;
using System.ServiceProcess;
using System.Management;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Security.Principal;
using BrilaLix.hyperDroid.InstallerUtils;

namespace BrilaLix.hyperDroid.Installer
{
	class Installer
	{
		public static bool sSilentInstall = false;
		/// <summary>
		/// Kept in a static field so the mutex stays referenced, and the lock held, for as long as
		/// the process runs.
		/// </summary>
		public static Mutex sInstallerLock;
        /// <summary>
        /// Marks the process DPI-aware so Windows does not bitmap-scale the installer windows; Main
        /// calls it only when the OS is not Windows XP, and before any window exists.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDPIAware();

        /// <summary>
        /// Windows Forms needs the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
		static void Main(string[] args)
        {
            InstallerProperties installerProperties = new InstallerProperties();
            // Init must run first: it opens the log, exits when the process is not elevated, and
            // installs the crash handlers that every later step relies on.
            Init(installerProperties);

            // A second instance exits with code 1 before touching any state, and no failure is
            // reported for it.
            if (Utils.IsAlreadyRunning(Strings.InstallerLockName, out sInstallerLock))
            {
                Logger.Info("{0} already running", Process.GetCurrentProcess().ProcessName);
                Environment.Exit(1);
            }

            if (Oem.Instance.IsTagTextFilePresentForOem)
            {
                CreateTagTextFile();
            }

            // check if new data
            var isNewData = CheckIfNewData();
            // CheckIfUpgrade runs before ParseArgs, so it cannot see /r; a recover run that also
            // looks like an upgrade is turned back into a full install further down.
            CheckIfUpgrade(installerProperties);
            // A fresh install with no data backup in TEMP starts with GenerateID on. An upgrade,
            // or a run that finds backed-up data, keeps whatever the registry held from before,
            // which is 0 when nothing was stored.
            if (!installerProperties.IsUpgradeScenario && isNewData)
            {
                installerProperties.GenerateID = true;
            }
            else
            {
                installerProperties.GenerateID = InstallerUtils.InstallerUtils.GetPreviousGenerateIdValue() == 1;
            }
            // The decision is written back at once, so the next run reads the same value through
            // GetPreviousGenerateIdValue.
            InstallerUtils.InstallerUtils.SetGenerateIdValue(installerProperties.GenerateID ? 1 : 0);
            // Strips the /s, /r and /in switches; only the remaining positional arguments reach
            // ParseArgsForInstallDirNDataDir.
            var modifiedArgs = ParseArgs(args, installerProperties);

            // In an upgrade the folders come from the existing installation's registry values and
            // any command-line folders are ignored. An empty value, or one whose drive no longer
            // exists, falls back to the defaults a fresh install would use.
            if (installerProperties.IsUpgradeScenario)
            {
                installerProperties.InstallDir = Utils.GetInstallDir().TrimEnd('\\');
                Logger.Info("The path returned  for installdir is {0}", installerProperties.InstallDir);
                if (string.IsNullOrEmpty(installerProperties.InstallDir) || !IsValidDrive(installerProperties.InstallDir))
                {
                    var currentExePath = AppDomain.CurrentDomain.BaseDirectory;
                    installerProperties.InstallDir = GetInstallDirPath(currentExePath);
                    Logger.Info("changing install dir path to {0}", installerProperties.InstallDir);
                }

                installerProperties.DataDir = Utils.GetDataDir().TrimEnd('\\');
                Logger.Info("The path returned  for datadir is {0}", installerProperties.DataDir);
                if (string.IsNullOrEmpty(installerProperties.DataDir) || !IsValidDrive(installerProperties.DataDir))
                {
                    var currentExePath = AppDomain.CurrentDomain.BaseDirectory;
                    installerProperties.DataDir = GetDataDirPath(currentExePath);
                    Logger.Info("changing install dir path to {0}", installerProperties.DataDir);
                }

                // Only OEMs with game-manager data track a game-manager folder inside DataDir and
                // the previous version's one for the upgrade.
                if (Oem.Instance.IsOemWithGameManagerData)
                {
                    installerProperties.GameManagerDir = Path.Combine(installerProperties.DataDir, Strings.BrilalixGameManagerFolderName);
                    installerProperties.PrevVersionGameManagerDir = Utils.GetGameManagerPreviousVersionDir();
                }
            }
            else
            {
                ParseArgsForInstallDirNDataDir(modifiedArgs, installerProperties);
            }

            // Recover mode cannot be combined with a partial upgrade. Otherwise it turns the run
            // into a full install by clearing IsUpgradeScenario, after the folders above were
            // already chosen from the registry.
            if (installerProperties.IsRecoverMode)
            {
                if (installerProperties.IsPartialUpgrade)
                {
                    Logger.Info("Cant Use Recover Mode with partial Upgrade");
                    InstallationalStats.ReportFailure((int)ErrorCodes.CannotRecoverState_Partial_Upgrade, installerProperties);
                    Environment.Exit((int)ErrorCodes.CannotRecoverState_Partial_Upgrade);
                }

                Logger.Info("Installer running in recover mode , marking isUpgradeScenario Property to false");
                installerProperties.IsUpgradeScenario = false;
            }
            else
            {
                // Without recover mode, an installed version equal to or newer than this build, or
                // an installed 0.7 line, ends the process here.
                AbortIfAlreadyInstalled();
            }

            // A partial upgrade needs a complete set of Android images already in DataDir; without
            // them the run is cancelled and reported.
            if (installerProperties.IsPartialUpgrade && !CheckAndroidFilesForPartialUpgrade(installerProperties))
            {
                Logger.Error("installing partial upgrade and adroid files are missing, exiting");
                InstallationalStats.ReportFailure((int)ErrorCodes.PartialUpgradeCancelled, installerProperties);
                Environment.Exit((int)ErrorCodes.PartialUpgradeCancelled);
            }

            // Both settings are process-wide and apply to every later web request made through
            // ServicePointManager, including the install event sent below.
            ServicePointManager.DefaultConnectionLimit = 10;
            // Server certificates are accepted only when the platform's own validation found no
            // errors.
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            // An upgrade never counts as new data, whatever CheckIfNewData found; only fresh and
            // recover installs take its answer.
            if (installerProperties.IsUpgradeScenario)
            {
                installerProperties.IsNewData = false;
            }
            else
            {
                installerProperties.IsNewData = isNewData;
            }

            Logger.Info("Getting guid");
            Guid g;
            bool isNew;
            // isNew tells whether the GUID was created in this call; the flag travels in
            // InstallerProperties to the stats and the UI.
            Interop.UUID.GetGuidAndMakeBackup(out g, out isNew);
            Logger.Info("The guid value returned is {0}, and it is a newguid :{1}", g.ToString(), isNew.ToString());
            installerProperties.IsNewGuid = isNew;

            // The STARTED event is sent only after every early-exit check above has passed.
            InstallationalStats.SentInstallEventAsync(InstallType.TI_INSTALL.ToString(), InstallStatus.STARTED.ToString(), installerProperties);

            if (!Utils.IsOSWinXP())
            {
                SetProcessDPIAware();
            }

            // Visual styles and the text rendering default must be set before the first form is
            // created, which is why they precede the InstallerUi constructor.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var installerUi = new InstallerUi(installerProperties);
            // Run without a form starts the message loop with no main window, so closing a form
            // does not end it; the process keeps running until Application.Exit or
            // Environment.Exit is called.
            Application.Run();
        }

        /// <summary>
        /// Checks only that the root of the path exists, not the folder itself. For
        /// "D:\Brilalix\Data" it tests "D:\", so a removed or unmapped drive fails while a missing
        /// folder on a present drive passes. A relative path has an empty root and counts as
        /// invalid.
        /// </summary>
        private static bool IsValidDrive(string path)
        {
            var driveLetter = Path.GetPathRoot(path);
            if (!Directory.Exists(driveLetter))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Succeeds when DataDir\Android holds a complete pair of images in one format: both
        /// Root.fs and Prebundled.fs, or both Root.vdi and Prebundled.vdi. A mixed set, such as
        /// Root.fs with only Prebundled.vdi, returns false.
        /// </summary>
        private static bool CheckAndroidFilesForPartialUpgrade(InstallerProperties installerProperties)
        {
            Logger.Info("CheckAndroidFilesForPartialUpgrade start");
            var rootFs = Path.Combine(installerProperties.DataDir, "Android\\Root.fs");
            var prebundFs = Path.Combine(installerProperties.DataDir, "Android\\Prebundled.fs");

            var rootVdi = Path.Combine(installerProperties.DataDir, "Android\\Root.vdi");
            var prebundVdi = Path.Combine(installerProperties.DataDir, "Android\\Prebundled.vdi");

            if (!File.Exists(rootFs) || !File.Exists(prebundFs))
            {
                Logger.Info("Fs type android files {0} and {1} do not exists, check for vdi files", rootFs, prebundFs);
                if (!File.Exists(rootVdi) || !File.Exists(prebundVdi))
                {
                    Logger.Info("Vdi type {0} and {1} android files also do not exists", rootVdi, prebundVdi);
                    return false;
                }
            }
            Logger.Info("CheckAndroidFilesForPartialUpgrade end");
            return true;
        }

        /// <summary>
        /// Installed on ServicePointManager for the whole process. A server certificate passes only
        /// if the certificate was available, its name matched and its chain built without errors.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

		private static void CheckIfUpgrade(InstallerProperties installerProperties)
        {
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath);
            if (regKey == null)
            {
                return;
            }

		    var installedVersion = (string) regKey.GetValue("Version", "");
		    regKey.Close();
			if (!string.IsNullOrEmpty(installedVersion))
			{
                var installedMajMin = installedVersion.Substring(0, installedVersion.LastIndexOf('.')) + ".0";
                var newMajMin = "2.5.61.6287".Substring(0, "2.5.61.6287".LastIndexOf('.')) + ".0";
                var installedSemVersion = new Version(installedMajMin);
                var newSemVersion = new Version(newMajMin);
				Logger.Info("Installed Version: {0}, new version: {1}", installedVersion, "2.5.61.6287");
                if (newSemVersion > installedSemVersion)
				{
                    installerProperties.IsUpgradeScenario = true;
                    Logger.Info("Setting upgrade ver property to {0}", installedVersion);
                    installerProperties.UpgradeVer = installedVersion;
                    var currentExePath = AppDomain.CurrentDomain.BaseDirectory;
                    // The partial-upgrade marker is looked for in the package beside the running
                    // executable, not in the installed DataDir.
                    var androidDataDirForCheckingPartialUpgrade = Path.Combine(currentExePath, "ProgramData\\Android");
                    installerProperties.IsPartialUpgrade = CheckIfBuildIsPartialUpgrade(androidDataDirForCheckingPartialUpgrade);
                    // Records whether the existing product key already grants full control to
                    // everyone or all users, for the later install steps to read.
                    installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess = CheckIfPreviousInstallationRegistryHadFullAccessControl();
                }
			}
		}

        /// <summary>
        /// Reads the ACL of the product's HKLM key, counting inherited as well as explicit rules,
        /// with identities translated to account names. It returns true as soon as an Everyone or
        /// BUILTIN\Users rule has rights that print exactly as FullControl; a rule with a narrower
        /// set of rights does not match. A missing key returns false.
        /// </summary>
        private static bool CheckIfPreviousInstallationRegistryHadFullAccessControl()
        {
            // open the subkey with read permission
            var regKey = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath);
            if (regKey != null)
            {
                // The returned security object is separate from the key, so the key can be closed
                // before its rules are walked.
                RegistrySecurity rs = regKey.GetAccessControl();
                regKey.Close();
                foreach (RegistryAccessRule regAccessRule in rs.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    var userName = regAccessRule.IdentityReference.ToString();
                    if (userName.Equals("Everyone", StringComparison.OrdinalIgnoreCase) || userName.Equals(@"BUILTIN\Users", StringComparison.OrdinalIgnoreCase))
                    {
                        var registryRights = regAccessRule.RegistryRights.ToString();
                        Logger.Info("the registry rights for User: Everyone is {0}", registryRights);
                        if(registryRights.Equals("FullControl" , StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Info("Returing true from CheckIfPreviousInstallationRegistryHadFullAccessControl");
                            return true;
                        }
                    }
                }
            }

            Logger.Info("Returing false from CheckIfPreviousInstallationRegistryHadFullAccessControl");
            return false;
        }

        /// <summary>
        /// Returns true only for an existing Update.vdi with a non-zero length. A zero-byte file, a
        /// missing file or any error while reading its size all count as a full upgrade.
        /// </summary>
        private static bool CheckIfBuildIsPartialUpgrade(string androidDataDir)
        {
            try
            {
                //check if a non-empty update.vdi file exists in the android data path, if so return true
                var update = Path.Combine(androidDataDir, "Update.vdi");
                
                Logger.Info("Looking for the update.fs/update.vdi file at location {0}",update);
                if (File.Exists(update))
                {
                    Logger.Info("Check for the size of the file, if size is greater than 0kb, mark for partial update");
                    var info = new FileInfo(update);
                    long fileLength = info.Length;
                    if (fileLength == 0)
                    {
                        Logger.Info("the update.fs/update.vdi file exists but the size if zero bytes, returning false for partial Upgrade");
                        return false;
                    }
                    Logger.Info("the update is with partial upgrade");
                    return true;
                }
            }
            catch(Exception e)
            {
                Logger.Error("caught exception err:{0}", e.ToString());
            }
            return false;
        }

        private static void AbortIfAlreadyInstalled()
        {
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath);
                if (regKey == null)
                {
                    return;
                }

                string installedVersion = (string)regKey.GetValue("Version", "");
                regKey.Close();
                if (!string.IsNullOrEmpty(installedVersion))
                {
                    var installedMajMin = installedVersion.Substring(0, installedVersion.LastIndexOf('.')) + ".0";
                    var newMajMin = "2.5.61.6287".Substring(0, "2.5.61.6287".LastIndexOf('.')) + ".0";
                    var installedSemVersion = new Version(installedMajMin);
                    var newSemVersion = new Version(newMajMin);
                    Logger.Info("Installed Version: {0}, new version: {1}", installedVersion, "2.5.61.6287");
                    if (newSemVersion <= installedSemVersion)
                    {
                        Logger.Info(String.Format("IMP: version: {0} is already installed. Starting GameManager installation...", installedVersion));
                        if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                        {
                            MessageBox.Show("BrilaLix is already installed on this machine.", "BrilaLix is already installed.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        Logger.Info("Brilalix is already installed on this machine, exiting installation, version downgrade not allowed");
                        Environment.Exit(-17);
                    }
                    else
                    {
                        // only to abort gingerbread
                        if (installedSemVersion.Major == 0 && installedSemVersion.Minor == 7)
                        {
                            Logger.Info("Gingerbread is installed. Will not upgrade");
                            var msg = Strings.UpgradeNotSupported;
                            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                            {
                                MessageBox.Show(msg, "BrilaLix Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            Logger.Info("Upgrade from gingerBread not supported, exiting installation");
                            Environment.Exit(-18);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check for version. err: " + e.ToString());
            }
        }

        /// <summary>
        /// Writes the OEM value prefixed with an underscore and no newline into tag.txt beside the
        /// executable, then copies it into the ProgramFiles subfolder there, overwriting any
        /// earlier copy. I/O errors are not caught here and reach the AppDomain handler that Init
        /// installed.
        /// </summary>
        private static void CreateTagTextFile()
        {
            Logger.Info("CreateTagTextFile start");
            string currentAssemPath = AppDomain.CurrentDomain.BaseDirectory;
            Logger.Info("the tag File  directory is " + currentAssemPath);
            string tagTextFilePath = Path.Combine(currentAssemPath, "tag.txt");
            if(File.Exists(tagTextFilePath))
            {
                File.Delete(tagTextFilePath);
            }

            TextWriter tw = File.CreateText(tagTextFilePath);
            tw.Write(String.Format("_{0}", Oem.Instance.OEM));

            Logger.Info("creating tag file with _{0} as text", Oem.Instance.OEM);
            tw.Close();
            File.Copy(Path.Combine(currentAssemPath, "tag.txt"), Path.Combine(currentAssemPath, @"ProgramFiles\tag.txt"), true);
            Logger.Info("tag.txt file is copied to program files");
            Logger.Info("CreateTagTextFile end");
        }

        /// <summary>
        /// Opens the log at the TEMP path and stores that path in the properties, then exits with
        /// NoAdminAccess when the process is not elevated. Both handlers close over
        /// installerProperties, so a crash at any later point is reported with whatever fields have
        /// been filled by then. ThreadException receives exceptions from the UI message loop; the
        /// AppDomain handler covers other threads. Each ends the process with its own error code.
        /// </summary>
        private static void Init(InstallerProperties installerProperties)
        {
            var path = InstallerUtils.InstallerUtils.GetInstallerLogPath();

            Logger.InitLogAtPath(path, "Installer");

            installerProperties.LogFilePath = path;
            Logger.Info("CLR version {0}", Environment.Version);
            Logger.Info("IsAdministrator: {0}", User.IsAdministrator());
            if (!User.IsAdministrator())
            {
                Logger.Info("the process does not have admin privilages, exiting");
                var errorCode = (int)ErrorCodes.NoAdminAccess;
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    MessageBox.Show("Please retry with Admin privileges. Quitting for now.");
                }
                InstallationalStats.ReportFailure(errorCode, installerProperties);
                Environment.Exit(errorCode);
            }

            // Wndproc exceptions are treated as ThreadExceptions
            // This is set within thread context
            Application.ThreadException += (obj, evt) =>
            {
                Logger.Error("Unhandled Thread Exception:");
                Logger.Error(evt.Exception.ToString());
                InstallationalStats.ReportFailure((int)ErrorCodes.UnhandledThreadException, installerProperties);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    InstallerUi.HideInstallaterForm();
                    MessageBox.Show("Failed to install BrilaLix. error: " + evt.Exception.Message);
                }
                Environment.Exit((int)ErrorCodes.UnhandledThreadException);
            };
            // Must be called before any window is created, or Windows Forms throws; CatchException
            // sends UI-thread exceptions to the ThreadException handler above rather than to the
            // AppDomain one.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // All other exceptions are treated as UnhandledExceptions
            // This may be set within thread context based on what thread one is interested in
            // Other unhandled exceptions will be caught in main thread
            AppDomain.CurrentDomain.UnhandledException += (obj, evt) =>
            {
                Logger.Error("Unhandled Application Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                InstallationalStats.ReportFailure((int)ErrorCodes.UnhandledException, installerProperties);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    InstallerUi.HideInstallaterForm();
                    MessageBox.Show("Failed to install BrilaLix. error: " + ((Exception)evt.ExceptionObject).Message);
                }
                Environment.Exit((int)ErrorCodes.UnhandledException);
            };
        }

        /// <summary>
        /// Switches are accepted in three spellings (/x, -x, :x), ignoring case. /s and /r must
        /// match exactly, while anything beginning with "in" is taken as the parent installer name:
        /// the text after the last ':' with ".exe" removed. So "/in:Setup.exe" yields "Setup", and
        /// "/in" with no colon keeps the whole argument. All other arguments are returned in their
        /// original order.
        /// </summary>
        private static List<String> ParseArgs(string[] args, InstallerProperties installerProperties)
        {
            Logger.Info("ParseArgs start");
            var modifiedArgs = new List<String>();
            foreach (string arg in args)
            {
                if (arg.Equals("/s", StringComparison.OrdinalIgnoreCase) || arg.Equals("-s", StringComparison.OrdinalIgnoreCase) || arg.Equals(":s", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("installer running under silent mode");
                    // Silent mode here only stops the app player from launching after
                    // installation.
                    installerProperties.IsLaunchAppPlayerOnInstallation = false;
                }
                else if (arg.Equals("/r", StringComparison.OrdinalIgnoreCase) || arg.Equals("-r", StringComparison.OrdinalIgnoreCase) || arg.Equals(":r", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("installer running under recover mode");
                    installerProperties.IsRecoverMode = true;
                }
                else if (arg.StartsWith("/in", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-in", StringComparison.OrdinalIgnoreCase) || arg.StartsWith(":in", StringComparison.OrdinalIgnoreCase))
                {
                    int idx = arg.LastIndexOf(':');
                    installerProperties.InstallerExeName = arg.Substring(idx + 1).Replace(".exe", "");
                    Logger.Info("the installer parent process name is {0}", installerProperties.InstallerExeName);
                }
                else
                {
                    Logger.Info("Adding arg {0} to argsList", arg);
                    modifiedArgs.Add(arg);
                }
            }
            Logger.Info("ParseArgs end");
            return modifiedArgs;
        }

        /// <summary>
        /// Exactly two leftover arguments are read as base folders: "D:\A" "E:\B" gives InstallDir
        /// D:\A\ProgramFiles and DataDir E:\B\ProgramData, and GameManagerDir stays unset. Any
        /// other count, including one or three, falls back to the defaults derived from the
        /// executable's folder.
        /// </summary>
        private static void ParseArgsForInstallDirNDataDir(List<String> modifiedArgs, InstallerProperties installerProperties)
        {
            Logger.Info("ParseArgsForInstallDirNDataDir start");
            if (modifiedArgs.Count == 2)
            {
                installerProperties.InstallDir = Path.Combine(modifiedArgs[0], "ProgramFiles");
                installerProperties.DataDir = Path.Combine(modifiedArgs[1], "ProgramData");
            }
            else
            {
                var currentExePath = AppDomain.CurrentDomain.BaseDirectory;
                installerProperties.InstallDir = GetInstallDirPath(currentExePath).TrimEnd('\\');
                installerProperties.DataDir = GetDataDirPath(currentExePath).TrimEnd('\\');
                installerProperties.GameManagerDir = Path.Combine(installerProperties.DataDir, Strings.BrilalixGameManagerFolderName);
            }

            Logger.Info("the value of installDir is {0} and dataDir is {1}", installerProperties.InstallDir, installerProperties.DataDir);
            Logger.Info("ParseArgsForInstallDirNDataDir end");
        }

        /// <summary>
        /// OEMs flagged for game-manager data or a Program Files install keep data under the common
        /// application data folder, typically C:\ProgramData\Brilalix. Every other build keeps it
        /// in a ProgramData folder beside the running executable.
        /// </summary>
        static private string GetDataDirPath(string currentExePath)
        {
            Logger.Info("GetDataDirPath start");
            string dataDirPath;
            if (Oem.Instance.IsOemWithGameManagerData || Oem.Instance.IsUseProgramFilesAsInstallDir)
            {
                var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                dataDirPath = Path.Combine(commonAppDataPath, "Brilalix");
            }
            else
            {
                dataDirPath = Path.Combine(currentExePath, "ProgramData");
            }
            Logger.Info("dataDirPath is {0}", dataDirPath);
            Logger.Info("GetDataDirPath end");
            return dataDirPath;
        }

        /// <summary>
        /// Uses the same OEM flags as GetDataDirPath. On a 64-bit OS the product goes under the
        /// 32-bit Program Files folder, read from the ProgramFiles(x86) environment variable; on a
        /// 32-bit OS it uses ProgramFiles.
        /// </summary>
        static private string GetInstallDirPath(string currentExePath)
        {
            Logger.Info("GetInstallDirPath start");
            string brilalixInstallationDir;
            if (Oem.Instance.IsOemWithGameManagerData || Oem.Instance.IsUseProgramFilesAsInstallDir)
            {
                string programFiles;
                if (Utils.IsOs64Bit())
                {
                    programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                else
                {
                    programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
                }
                brilalixInstallationDir = Path.Combine(programFiles, "Brilalix");
            }
            else
            {
                brilalixInstallationDir = Path.Combine(currentExePath, "ProgramFiles");
            }
            Logger.Info("the bluestacskInstallationDir path returned is {0}", brilalixInstallationDir);
            Logger.Info("GetInstallDirPath end");
            return brilalixInstallationDir;
        }

        /// <summary>
        /// Looks in TEMP for data saved from an earlier installation: the sparse-filesystem backups
        /// are folders and the VDI backups are files. Data counts as old only when one format has
        /// both its Data and its SDCard backup. Data.vdi_backup alone, or a Data sparsefs folder
        /// paired with SDCard.vdi_backup, still returns true.
        /// </summary>
        private static bool CheckIfNewData()
        {
            var tempFolder = Environment.GetEnvironmentVariable("TEMP");
            var datafsBackup = Path.Combine(tempFolder, "BST_Data.sparsefs_backup");
            var sdcardfsBackup = Path.Combine(tempFolder, "BST_SDCard.sparsefs_backup");
            var dataFsBackupExists = false;
            var sdCardFsBackupExists = false;

            if (Directory.Exists(datafsBackup))
            {
                dataFsBackupExists = true;
            }

            if (Directory.Exists(sdcardfsBackup))
            {
                sdCardFsBackupExists = true;
            }

            var dataVdiBackup = Path.Combine(tempFolder, "Data.vdi_backup");
            var sdcardVdiBackup = Path.Combine(tempFolder, "SDCard.vdi_backup");
            var dataVdiBackupExists = false;
            var sdCardVdiBackupExists = false;

            if (File.Exists(dataVdiBackup))
            {
                dataVdiBackupExists = true;
            }

            if (File.Exists(sdcardVdiBackup))
            {
                sdCardVdiBackupExists = true;
            }

            if (!(dataFsBackupExists && sdCardFsBackupExists) && !(dataVdiBackupExists && sdCardVdiBackupExists))
            {
                Logger.Info("No data backup, the build will install with new data");
                return true;
            }
            Logger.Info("data back up exists, build will install with old data");
            return false;
        }
	}
}
