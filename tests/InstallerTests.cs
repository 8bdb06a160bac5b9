/*
 * Runs the installer's steps in-process and Installer.exe as a child process under mono, then
 * checks the folders, registry keys, services, shortcuts, logs and stats requests they leave. The
 * in-process steps are DeployProduct, RollBack, CreateBackup, RecoverMode, PreInstallChecks and
 * CreateBrilalixResources. Each test begins and ends with Clean, which deletes the test folders,
 * the product's registry keys, the whole services key tree, the NDP key, the uninstall entry and
 * the shortcuts. Progress from the in-process steps goes through a BackgroundWorker whose handler
 * appends stage names and percentages to two lists that the assertions then compare. The tests
 * share machine-wide registry state and the Oem singleton, which the constructor changes and
 * Dispose puts back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Installer;
using BrilaLix.hyperDroid.InstallerUtils;
using Microsoft.Win32;
using Xunit;
using static BrilaLix.Tests.TestHelpers;
using InstallerUtils = global::BrilaLix.hyperDroid.InstallerUtils.InstallerUtils;

namespace BrilaLix.Tests
{
    // The Installer's own steps, run in-process on folders laid in the tests' output folder (the
    // Installer takes its ProgramFiles/ProgramData from there), and Installer.exe run under mono.
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// The test host's output folder. Both the in-process setup folder and the binaries copied
        /// for Installer.exe come from here.
        /// </summary>
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        // where DeployProduct looks for the setup's ProgramFiles/ProgramData (GetDirectoryName of the
        // base folder: the folder itself for Installer.exe, its parent in the test host, whose
        // BaseDirectory has no trailing separator)
        static readonly string SetupDir = Path.GetDirectoryName(Base);
        /// <summary>
        /// PreInstallChecks reads installed .NET versions under this key. Tests create the v3.5 and
        /// v4\Full subkeys they need, and Clean removes the whole key.
        /// </summary>
        const string NdpPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
        /// <summary>
        /// Deployment by Installer.exe writes this entry, and the first Installer.exe test asserts
        /// that it exists.
        /// </summary>
        const string UninstallEntryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix";
        /// <summary>
        /// Every service a full deployment registers. Tests check each is registered after
        /// DeployProduct, gone after rollback, and running after Installer.exe.
        /// </summary>
        static readonly string[] ServiceNames = { Strings.BstHypervisorDrvName, Strings.GetHDAndroidServiceName(Strings.VMName), Strings.BstLogRotatorServiceName };
        /// <summary>
        /// The shortcut file name placed in two shell folders. Clean deletes both, and the install
        /// test checks index 0 after Installer.exe.
        /// </summary>
        static readonly string[] ShortcutPaths = { Path.Combine(InstallerUtils.GetFolderPath(0x0019), Oem.Instance.DesktopShortcutFileName),
            Path.Combine(InstallerUtils.GetFolderPath(0x0016), "Programs", Oem.Instance.DesktopShortcutFileName) };
        /// <summary>
        /// Every test's InstallDir, DataDir, setup copy and temp folders live under this folder, so
        /// Clean can remove them with one recursive delete.
        /// </summary>
        readonly string root = Path.Combine(Base, "InstallerTestRoot");
        /// <summary>
        /// Captured in a field initializer, which runs before the constructor swaps in the loopback
        /// URL, so Dispose can put the real value back.
        /// </summary>
        readonly string cloudUrl = Oem.Instance.CloudBaseUrl;
        /// <summary>
        /// Filled by the ProgressChanged handler of every worker a test creates. xUnit builds a new
        /// class instance per test, so each test starts with empty lists.
        /// </summary>
        readonly List<string> stages = new List<string>();
        readonly List<int> percentages = new List<int>();

        public InstallerTests()
        {
            // Points the stats calls made by the in-process steps at a loopback port instead of
            // the OEM's cloud.
            Oem.Instance.CloudBaseUrl = "http://127.0.0.1:9";
            // Also run at the start, so leftovers from an earlier run that stopped before Dispose
            // do not affect this test.
            Clean();
        }

        public void Dispose()
        {
            Clean();
            Oem.Instance.CloudBaseUrl = cloudUrl;
        }

        void Clean()
        {
            // Directory.Delete throws on a missing folder, hence the Exists check. The registry
            // and file deletes below need no check because DeleteSubKeyTree(…, false) and
            // File.Delete accept missing targets.
            foreach (string dir in new[] { root, Path.Combine(SetupDir, "ProgramFiles"), Path.Combine(SetupDir, "ProgramData") })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            // Removing the whole services tree also drops any service registrations left behind by
            // a failed deployment.
            foreach (string key in new[] { Strings.RegBasePath, @"Software\BrilaLixBackup", @"Software\BrilaLixGuid", @"SYSTEM\CurrentControlSet\Services", NdpPath, UninstallEntryPath })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            foreach (string link in ShortcutPaths)
            {
                File.Delete(link);
            }
            Registry.ClassesRoot.DeleteSubKeyTree("Brilalix.Apk", false);
            Registry.CurrentUser.DeleteSubKeyTree(Strings.RegBasePath, false);
        }

        InstallerProperties Props()
        {
            // Returns a new object on each call, always with the same two paths under root. The
            // shortcut test calls it repeatedly just to read those paths.
            return new InstallerProperties { InstallDir = Path.Combine(root, "ProgramFiles"), DataDir = Path.Combine(root, "ProgramData") };
        }

        BackgroundWorker Worker()
        {
            // BackgroundWorker.ReportProgress throws InvalidOperationException unless
            // WorkerReportsProgress is true.
            var bw = new BackgroundWorker { WorkerReportsProgress = true };
            // The steps get the worker directly and are never started through RunWorkerAsync. The
            // assertions made right after each step returns expect this handler to have run
            // already.
            bw.ProgressChanged += (s, e) =>
            {
                // The steps pass their stage name, for example "CREATE_BRILALIX_SERVICES", as
                // UserState.
                stages.Add((string)e.UserState);
                percentages.Add(e.ProgressPercentage);
            };
            return bw;
        }

        /// <summary>
        /// Fakes an existing install record. The trailing backslash matches the form deployment
        /// itself writes, which the first test asserts.
        /// </summary>
        void WriteInstalled(string version, InstallerProperties props)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath))
            {
                key.SetValue("Version", version);
                key.SetValue("InstallDir", props.InstallDir + @"\");
                key.SetValue("DataDir", props.DataDir + @"\");
            }
        }

        static bool IsServiceRegistered(string name)
        {
            // GetServices lists only non-driver services and GetDevices lists drivers. The
            // hypervisor is a .sys driver, so both lists are searched, ignoring case.
            return ServiceController.GetServices().Concat(ServiceController.GetDevices()).Any(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        // the product's files in a setup's ProgramFiles and ProgramData
        static void LayPayload(string setup, bool withLogRotator)
        {
            Write(Path.Combine(setup, @"ProgramFiles/HD-Agent.exe"), "agent");
            Write(Path.Combine(setup, @"ProgramFiles/HD-Service.exe"), "service");
            // Leaving out the log rotator's binary lets the first test create a service that
            // cannot start.
            if (withLogRotator)
            {
                Write(Path.Combine(setup, @"ProgramFiles/HD-LogRotatorService.exe"), "log rotator");
            }
            // The driver sits under an architecture subfolder here. The deployment test checks
            // that it lands directly in InstallDir and that no amd64 or x86 folder is left.
            Write(Path.Combine(setup, @"ProgramFiles/amd64/HD-Hypervisor-amd64.sys"), "driver");
            Write(Path.Combine(setup, @"ProgramData/Android/Root.vdi"), "root");
        }

        /// <summary>
        /// Deploys from SetupDir until the log rotator's service fails with -11, checks what was
        /// installed up to that point, then rolls the fresh install back and checks that nothing
        /// remains.
        /// </summary>
        [Fact]
        public void DeploymentStopsAtAServiceThatCannotStartThenFreshInstallRollBack()
        {
            string setupFiles = Path.Combine(SetupDir, "ProgramFiles");
            LayPayload(SetupDir, false);
            // An x86 driver next to the amd64 one; the assertions below check that only the amd64
            // driver is installed.
            Write(Path.Combine(setupFiles, @"x86/HD-Hypervisor-x86.sys"), "x86 driver");
            Directory.CreateDirectory(root);
            InstallerProperties props = Props();
            BackgroundWorker bw = Worker();

            // the log rotator's service is created, but its binary is missing: it does not start
            Assert.Equal(-11, new DeployProduct(bw, props).StartDeployment());

            // No stage after CREATE_BRILALIX_SERVICES is reported, so the failure ends the
            // deployment at that step.
            Assert.Equal(new[] { "COPY_BRILALIX_FILES_FOLDERS", "CREATE_BRILALIX_REGISTRY", "CREATE_BRILALIX_SERVICES" }, stages);
            // Sorting leaves the list unchanged only if the percentages never went down. For
            // example, 10, 40, 40, 70 passes and 10, 40, 30 fails.
            Assert.Equal(percentages.OrderBy(p => p), percentages);
            Assert.False(Directory.Exists(setupFiles));
            Assert.Equal("agent", File.ReadAllText(Path.Combine(props.InstallDir, "HD-Agent.exe")));
            Assert.Equal("driver", File.ReadAllText(Path.Combine(props.InstallDir, "HD-Hypervisor-amd64.sys")));
            Assert.False(Directory.Exists(Path.Combine(props.InstallDir, "amd64")));
            Assert.False(Directory.Exists(Path.Combine(props.InstallDir, "x86")));
            Assert.False(File.Exists(Path.Combine(props.InstallDir, "HD-Hypervisor-x86.sys")));
            Assert.Equal("root", File.ReadAllText(Path.Combine(props.DataDir, @"Android/Root.vdi")));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
            {
                // The version deployment writes comes from the installer itself; nothing in the
                // test supplies it.
                Assert.Equal("2.5.61.6287", key.GetValue("Version"));
                Assert.Equal(props.InstallDir + @"\", key.GetValue("InstallDir"));
                Assert.Equal(props.DataDir + @"\", key.GetValue("DataDir"));
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.AndroidKeyBasePath))
            {
                // BootParameters is a space-separated list of KEY=value tokens. The surrounding
                // spaces in the expected strings make each match a whole token.
                string boot = (string)key.GetValue("BootParameters");
                Assert.Contains(" VERSION=2.5.61.6287 OEM=" + Oem.Instance.OEM + " ", boot);
                Assert.Contains(" GUID=" + Utils.GetUserGUID() + " ", boot);
            }
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"Brilalix.Apk\Shell\open\command"))
            {
                // GetValue("") reads the key's default value, which holds the command line for
                // opening the file type.
                Assert.Contains("HD-ApkHandler.exe", (string)key.GetValue(""));
            }
            // The failure does not remove the services already created; only the rollback below
            // removes them.
            Assert.All(ServiceNames, name => Assert.True(IsServiceRegistered(name)));

            // Only the stages are cleared, so the rollback's stages are compared on their own. The
            // percentages are not checked again.
            stages.Clear();
            Assert.True(new RollBack(bw, props).RollBackFreshInstall());

            Assert.Equal(new[] { "CREATE_BRILALIX_REGISTRY", "ROLLBACK_DELETE_FILES_FOLDERS" }, stages);
            // With a predicate, DoesNotContain asserts that no name is still registered.
            Assert.DoesNotContain(ServiceNames, IsServiceRegistered);
            Assert.Null(Registry.LocalMachine.OpenSubKey(Strings.RegBasePath));
            Assert.False(Directory.Exists(props.InstallDir));
            Assert.False(Directory.Exists(props.DataDir));
        }

        /// <summary>
        /// Backs up an older install, fakes a newer version written over it, then rolls back and
        /// expects the old files, data and registry version to return.
        /// </summary>
        [Fact]
        public void UpgradeBackUpThenRollBackPutsFoldersAndRegistryBack()
        {
            InstallerProperties props = Props();
            props.IsUpgradeScenario = true;
            // Backup paths are the live folders with a "_Backup" suffix, for example
            // …\ProgramFiles_Backup.
            props.BackupInstallDir = props.InstallDir + "_Backup";
            props.BackupDataDir = props.DataDir + "_Backup";
            Write(Path.Combine(props.InstallDir, "HD-Agent.exe"), "old agent");
            Write(Path.Combine(props.DataDir, @"Android/Data.vdi"), "user data");
            WriteInstalled("2.4.0.1", props);
            BackgroundWorker bw = Worker();

            // Returns 0 on success. The asserts that follow show the live InstallDir is moved to
            // the backup path, not copied.
            Assert.Equal(0, new CreateBackup(bw, props).CreateProductBackUp());

            Assert.False(Directory.Exists(props.InstallDir));
            Assert.Equal("old agent", File.ReadAllText(Path.Combine(props.BackupInstallDir, "HD-Agent.exe")));
            Assert.Equal("user data", File.ReadAllText(Path.Combine(props.BackupDataDir, @"Android/Data.vdi")));

            // the new version got as far as its files and registry
            Write(Path.Combine(props.InstallDir, "HD-Agent.exe"), "new agent");
            WriteInstalled("2.5.61.6287", props);

            Assert.True(new RollBack(bw, props).RollBackUpgrade());

            // stages is not cleared between the two calls, so it holds CREATE_BACKUP from the
            // backup followed by the two rollback stages.
            Assert.Equal(new[] { "CREATE_BACKUP", "CREATE_BRILALIX_REGISTRY", "ROLLBACK_DELETE_FILES_FOLDERS" }, stages);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
            {
                Assert.Equal("2.4.0.1", key.GetValue("Version"));
            }
            Assert.Equal("old agent", File.ReadAllText(Path.Combine(props.InstallDir, "HD-Agent.exe")));
            Assert.Equal("user data", File.ReadAllText(Path.Combine(props.DataDir, @"Android/Data.vdi")));
            // The rollback uses up the install backup by moving it back into InstallDir.
            Assert.False(Directory.Exists(props.BackupInstallDir));
        }

        /// <summary>
        /// RecoverMode finds the previous install through the registry record that WriteInstalled
        /// makes, so it needs no properties.
        /// </summary>
        [Fact]
        public void RecoverModeKeepsTheUserDataAndStopsOnAServiceMarkedForDeletion()
        {
            InstallerProperties props = Props();
            Write(Path.Combine(props.DataDir, @"Android/Data.vdi"), "data");
            Write(Path.Combine(props.DataDir, @"Android/SDCard.vdi"), "sdcard");
            Write(Path.Combine(props.DataDir, @"UserData/Gadget/apps.json"), "[]");
            WriteInstalled("2.4.0.1", props);
            // Path.GetTempPath(), not TEMP: recovery keeps the user's disks and apps.json here
            // under the names listed in kept.
            string tmp = Path.GetTempPath();
            string[] kept = { Strings.TmpVdiData, Strings.TmpVdiSDCard, "BST_apps.json_backup" };
            // The lowercase "system" still opens the SYSTEM hive key because Windows registry key
            // names ignore case.
            string servicePath = @"system\CurrentControlSet\services\" + Strings.BstHDPlusDrvName;
            try
            {
                Assert.Equal(0, new RecoverMode().CleanUpPreviousInstallation());

                // The three texts line up with kept: Data.vdi to TmpVdiData, SDCard.vdi to
                // TmpVdiSDCard, apps.json to BST_apps.json_backup.
                Assert.Equal(new[] { "data", "sdcard", "[]" }, kept.Select(f => File.ReadAllText(Path.Combine(tmp, f))));
                Assert.Null(Registry.LocalMachine.OpenSubKey(Strings.RegBasePath));

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(servicePath))
                {
                    // A DeleteFlag of 1 on this service's key makes the next cleanup return -30
                    // instead of 0.
                    key.SetValue("DeleteFlag", 1, RegistryValueKind.DWord);
                }
                Assert.Equal(-30, new RecoverMode().CleanUpPreviousInstallation());
            }
            finally
            {
                // Clean does not touch this service key or these temp files, so the test removes
                // them itself, even when an assert fails.
                Registry.LocalMachine.DeleteSubKeyTree(servicePath, false);
                foreach (string f in kept)
                {
                    File.Delete(Path.Combine(tmp, f));
                }
            }
        }

        /// <summary>
        /// Sets up each .NET registry layout in turn, runs PerformPreInstallChecks, and reads
        /// individual bits of the result.
        /// </summary>
        [Fact]
        public void PreInstallChecksFlagMissingDotNetAndGlToolButNotAWritableRegistry()
        {
            InstallerProperties props = Props();
            // The OEM flag is changed below and restored in finally, because Oem.Instance is
            // shared by every test.
            bool dotnet35Required = Oem.Instance.IsDotnet3Point5Required;
            string reason = "";
            // Start with no NDP key so that only the subkeys created below are seen.
            Registry.LocalMachine.DeleteSubKeyTree(NdpPath, false);
            try
            {
                // .NET 4 missing, 3.5 present: no .NET bit. No GL check tool: the DX bit, GlMode -1.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(NdpPath + @"\v3.5"))
                {
                    key.SetValue("Install", 1, RegistryValueKind.DWord);
                    key.SetValue("SP", 1, RegistryValueKind.DWord);
                }
                int result = new PreInstallChecks(props).PerformPreInstallChecks(ref reason);
                // 3 << 7 is 384, which masks bits 7 and 8, the .NET bits. Zero means no .NET
                // install is requested when 3.5 SP1 is present.
                Assert.Equal(0, result & (3 << 7));
                // 1 << 5 is 32. This bit is set when there is no GL check tool.
                Assert.Equal(1 << 5, result & (1 << 5));
                // 1 << 6 is 64. This bit stays clear because the registry can be written.
                Assert.Equal(0, result & (1 << 6));
                Assert.Equal(-1, props.GlMode);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Strings.RegBasePath))
                {
                    // The same result is also stored as "Compatible" under the current user's base
                    // key.
                    Assert.Equal(result, key.GetValue("Compatible"));
                }

                // neither 4 nor 3.5: 3.5 asked for when the OEM needs it, else 2.0 SP2
                Registry.LocalMachine.DeleteSubKeyTree(NdpPath + @"\v3.5");
                Oem.Instance.IsDotnet3Point5Required = true;
                // With the OEM flag set, only bit 8 (256) of the .NET pair is set, which asks for
                // 3.5.
                Assert.Equal(1 << 8, new PreInstallChecks(props).PerformPreInstallChecks(ref reason) & (3 << 7));
                Oem.Instance.IsDotnet3Point5Required = false;
                // With the flag clear, only bit 7 (128) is set, which asks for 2.0 SP2.
                Assert.Equal(1 << 7, new PreInstallChecks(props).PerformPreInstallChecks(ref reason) & (3 << 7));

                // no NDP key at all: the check reads it without a null check
                Registry.LocalMachine.DeleteSubKeyTree(NdpPath);
                Assert.Throws<NullReferenceException>(() => new PreInstallChecks(props).PerformPreInstallChecks(ref reason));
            }
            finally
            {
                // Restored even if an assert or the expected exception escapes.
                Oem.Instance.IsDotnet3Point5Required = dotnet35Required;
                Registry.LocalMachine.DeleteSubKeyTree(NdpPath, false);
            }
        }

        /// <summary>
        /// Plants an old shortcut in both folders, runs CreateResources, and checks that new
        /// shortcuts to HD-StartLauncher.exe replace the old ones.
        /// </summary>
        [Fact]
        public void CreateResourcesWritesTheShortcutsAndDeletesTheOldOnes()
        {
            List<string> oldNames = Oem.Instance.DeleteDesktopShortcutFileNames;
            string name = Oem.Instance.DesktopShortcutFileName;
            // The same two shell folders used for ShortcutPaths.
            string[] folders = { InstallerUtils.GetFolderPath(0x0019), Path.Combine(InstallerUtils.GetFolderPath(0x0016), "Programs") };
            string[] oldLinks = folders.Select(f => Path.Combine(f, "Old BrilaLix.lnk")).ToArray();
            foreach (string oldLink in oldLinks)
            {
                Write(oldLink, "old");
            }
            // CreateResources deletes shortcuts with the names in this list, so the planted "Old
            // BrilaLix.lnk" files should go.
            Oem.Instance.DeleteDesktopShortcutFileNames = new List<string> { "Old BrilaLix.lnk" };
            try
            {
                new CreateBrilalixResources().CreateResources(Props().InstallDir, Props().DataDir);

                foreach (string folder in folders)
                {
                    byte[] link = File.ReadAllBytes(Path.Combine(folder, name));
                    Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
                    // The target path may be stored in the link as either 8-bit or UTF-16 text.
                    // Searching both decodings, joined, finds it in either case.
                    Assert.Contains(Path.Combine(Props().InstallDir, "HD-StartLauncher.exe"), Encoding.ASCII.GetString(link) + Encoding.Unicode.GetString(link));
                }
                Assert.DoesNotContain(oldLinks, File.Exists);
            }
            finally
            {
                // Put back the shared OEM list and delete both the new and old shortcuts in both
                // folders.
                Oem.Instance.DeleteDesktopShortcutFileNames = oldNames;
                foreach (string folder in folders)
                {
                    File.Delete(Path.Combine(folder, name));
                    File.Delete(Path.Combine(folder, "Old BrilaLix.lnk"));
                }
            }
        }

        /// <summary>
        /// Builds a runnable setup folder under root from the built binaries (.exe, .dll, .so and a
        /// file named sc) and the Locale files, then writes Oem.cfg with the cloud URL and the UI
        /// flag.
        /// </summary>
        string LaySetup(bool showUi, string cloudUrl = "http://127.0.0.1:9")
        {
            string setup = Path.Combine(root, "setup");
            Directory.CreateDirectory(Path.Combine(setup, "Locale"));
            foreach (string file in Directory.GetFiles(Base).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".so") || Path.GetFileName(f) == "sc"))
            {
                File.Copy(file, Path.Combine(setup, Path.GetFileName(file)), true);
            }
            foreach (string file in Directory.GetFiles(Path.Combine(Base, "Locale")))
            {
                File.Copy(file, Path.Combine(setup, "Locale", Path.GetFileName(file)), true);
            }
            // The bool is formatted as "True" or "False".
            File.WriteAllText(Path.Combine(setup, "Oem.cfg"), "CloudBaseUrl=" + cloudUrl + "\nIsShowUIDuringInstallationUninstallation=" + showUi + "\n");
            return setup;
        }

        // run from the setup folder, as the README starts it
        Process StartInstaller(string setup, string temp, string options = "")
        {
            // Marks .NET 4 as installed so the pre-install check lets Installer.exe go on.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(NdpPath + @"\v4\Full"))
            {
                key.SetValue("Install", 1, RegistryValueKind.DWord);
            }
            // Any options, such as "/r", come first, then root twice, each path in quotes.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(setup, "Installer.exe") + "\" " + options + " \"" + root + "\" \"" + root + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = setup;
            // MONO_IOMAP=all lets mono resolve paths regardless of case and backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A separate TEMP per run keeps each run's BrilaLix-Installer.log apart, so a test can
            // read the log of one run.
            info.EnvironmentVariables["TEMP"] = temp;
            // the instance lock lives in Path.GetTempPath(): shared by this test's instances only
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "tmp");
            Directory.CreateDirectory(temp);
            Directory.CreateDirectory(Path.Combine(root, "tmp"));
            return Process.Start(info);
        }

        static int ExitCode(Process process)
        {
            // Waits up to 60 seconds. A hung installer is killed and reaped before the test fails,
            // so it does not hold the instance lock for later tests.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                process.WaitForExit();
                Assert.Fail("the installer did not exit");
            }
            return process.ExitCode;
        }

        [Fact]
        public void InstallerExeInstallsTheProductAndStartsItsServices()
        {
            string temp = Path.Combine(root, "temp");
            // The setup is laid inside the callback so that Oem.cfg carries the URL it receives.
            // The requests collected are then searched for the STARTED and COMPLETED statuses.
            List<string> requests = CaptureRequests(3, url =>
            {
                string setup = LaySetup(false, url);
                LayPayload(setup, true);
                Assert.Equal(0, ExitCode(StartInstaller(setup, temp)));
            });

            Assert.All(ServiceNames, name => Assert.Equal(ServiceControllerStatus.Running, new ServiceController(name).Status));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
            {
                Assert.Equal("2.5.61.6287", key.GetValue("Version"));
            }
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(UninstallEntryPath));
            Assert.True(File.Exists(ShortcutPaths[0]));
            // The payload's amd64 driver ends up directly in ProgramFiles under root.
            Assert.Equal("driver", File.ReadAllText(Path.Combine(root, @"ProgramFiles/HD-Hypervisor-amd64.sys")));
            Assert.Contains(requests, r => r.Contains("install_status=STARTED"));
            Assert.Contains(requests, r => r.Contains("install_status=COMPLETED"));
            Assert.Contains("Installation completed successfully", File.ReadAllText(Path.Combine(temp, "BrilaLix-Installer.log")));
        }

        [Fact]
        public void InstallerExeRecoverModeKeepsTheUserDataAndCreatesTheServicesAgain()
        {
            string setup = LaySetup(false);
            LayPayload(setup, true);
            // A first full install, so recovery has an existing product, services and data to work
            // on.
            Assert.Equal(0, ExitCode(StartInstaller(setup, Path.Combine(root, "temp1"))));
            Write(Path.Combine(root, @"ProgramData/Android/Data.vdi"), "data");
            Write(Path.Combine(root, @"ProgramData/Android/SDCard.vdi"), "sdcard");
            // Laid again because the first install moved the payload out of the setup folder.
            LayPayload(setup, true);
            string temp = Path.Combine(root, "temp2");

            Assert.Equal(0, ExitCode(StartInstaller(setup, temp, "/r")));

            Assert.Equal("data", File.ReadAllText(Path.Combine(root, @"ProgramData/Android/Data.vdi")));
            Assert.Equal("sdcard", File.ReadAllText(Path.Combine(root, @"ProgramData/Android/SDCard.vdi")));
            string log = File.ReadAllText(Path.Combine(temp, "BrilaLix-Installer.log"));
            foreach (string name in ServiceNames)
            {
                // Asserts that each service's delete is logged before its create, and that the
                // delete appears at all (index at least 0). For example, a delete at offset 120
                // with the create at 340 passes.
                Assert.InRange(log.IndexOf("RunCmd: sc delete " + name), 0, log.IndexOf("RunCmd: sc create " + name));
                Assert.Equal(ServiceControllerStatus.Running, new ServiceController(name).Status);
            }
        }

        [Fact]
        public void InstallerExeRefusesTheSameVersionAndASecondInstance()
        {
            // Records the same version the installer carries, so both runs below find it already
            // installed.
            WriteInstalled("2.5.61.6287", Props());

            // -17 & 0xFF is 239. The exit code the test sees is expected to keep only the low byte
            // of -17.
            Assert.Equal(-17 & 0xFF, ExitCode(StartInstaller(LaySetup(false), Path.Combine(root, "temp1"))));

            // with UI the first instance waits at its "already installed" message, holding the lock
            string setup = LaySetup(true);
            string log = Path.Combine(root, @"temp2/BrilaLix-Installer.log");
            Process first = StartInstaller(setup, Path.GetDirectoryName(log));
            try
            {
                // Polls for up to 600 × 100 ms, which is 60 seconds, until the first instance's
                // log reports "already installed".
                for (int i = 0; i < 600 && !(File.Exists(log) && File.ReadAllText(log).Contains("already installed")); i++)
                {
                    Thread.Sleep(100);
                }
                // The second instance exits with 1 while the first still holds the lock, and the
                // first instance must still be running.
                Assert.Equal(1, ExitCode(StartInstaller(setup, Path.Combine(root, "temp3"))));
                Assert.False(first.HasExited);
            }
            finally
            {
                // The first instance is waiting on its message and never exits by itself, so it is
                // killed and reaped here.
                first.Kill();
                first.WaitForExit();
            }
        }
    }
}
