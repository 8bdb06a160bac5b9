/*
 * Tests BSData's preserving and restoring of Android disks, gadget files, game manager apps and
 * logs, and InstallerUtils' registry backup. It also covers the VM config template, the service
 * deletion flag check and the install stats posts. Each test swaps TEMP to a folder under root in
 * the constructor, and Dispose restores both TEMP and the OEM cloud URL. Clean runs on both sides
 * of a test: it deletes root, the product's backup entries in the shared temp folder, and the
 * registry keys these tests write. Because TEMP, the registry and Oem.Instance are process-wide or
 * machine-wide, tests depend on this reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;
using CodeTitans.JSon;
using Microsoft.Win32;
using Xunit;
using static BrilaLix.Tests.TestHelpers;
using InstallerUtils = global::BrilaLix.hyperDroid.InstallerUtils.InstallerUtils;

namespace BrilaLix.Tests
{
    // BSData's backups, the registry backup, services' config and the stats, through InstallerUtils.
    // The disk images are kept in %TEMP%, the gadget files in Path.GetTempPath(): the tests point TEMP
    // at a folder of their own, apart from Path.GetTempPath().
    public class InstallerUtilsTests : IDisposable
    {
        /// <summary>
        /// The log rotator's service key. The deletion flag test sets DeleteFlag here, and Clean
        /// removes the key.
        /// </summary>
        const string ServiceKey = @"system\CurrentControlSet\services\" + Strings.BstLogRotatorServiceName;
        /// <summary>
        /// Read once, when the class is first used, so Clean always scans the same folder whatever
        /// TEMP is set to at the time.
        /// </summary>
        static readonly string Temp = Path.GetTempPath();
        readonly string root = Path.Combine(Path.GetTempPath(), "InstallerUtilsTests");
        readonly string dataDir;
        readonly string tempDir;
        /// <summary>
        /// Field initializers run before the constructor body, so this holds TEMP as it was before
        /// the swap below.
        /// </summary>
        readonly string savedTemp = Environment.GetEnvironmentVariable("TEMP");
        readonly string cloudUrl = Oem.Instance.CloudBaseUrl;

        public InstallerUtilsTests()
        {
            dataDir = Path.Combine(root, "ProgramData");
            tempDir = Path.Combine(root, "Temp");
            Clean();
            // The folder is created before TEMP points at it, because the preserve steps copy disk
            // images into %TEMP%.
            Directory.CreateDirectory(tempDir);
            Environment.SetEnvironmentVariable("TEMP", tempDir);
        }

        public void Dispose()
        {
            Clean();
            Environment.SetEnvironmentVariable("TEMP", savedTemp);
            Oem.Instance.CloudBaseUrl = cloudUrl;
        }

        void Clean()
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            // Deletes only the entries the preserve steps make: BST_<name>_backup files and
            // folders, and the two disk image names. Other files in the shared temp folder are
            // left alone.
            foreach (string entry in Directory.GetFileSystemEntries(Temp))
            {
                string name = Path.GetFileName(entry);
                if ((name.StartsWith("BST_") && name.EndsWith("_backup")) || name == Strings.TmpVdiData || name == Strings.TmpVdiSDCard)
                {
                    if (Directory.Exists(entry))
                        Directory.Delete(entry, true);
                    else
                        File.Delete(entry);
                }
            }
            foreach (string key in new[] { Strings.RegBasePath, @"Software\BrilaLixBackup", @"Software\BrilaLixGuid", ServiceKey })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Registry.ClassesRoot.DeleteSubKeyTree("Brilalix.Apk", false);
        }

        static string App(string name, string system)
        {
            // One apps.json entry. Doubled braces are literal braces in string.Format, and system
            // is passed as "0" or "1".
            return string.Format("{{\"name\":\"{0}\",\"img\":\"{0}.png\",\"package\":\"com.{0}\",\"activity\":\".Main\",\"system\":\"{1}\"}}", name, system);
        }

        static string GmApp(string pkg, int version)
        {
            // One installedApps.json entry for the game manager. version is written as a JSON
            // number, so it is read back with Int32Value.
            return string.Format("{{\"title\":\"{0}\",\"pkgName\":\"{0}\",\"activity\":\".Main\",\"iconUrl\":\"{0}.png\",\"apkUrl\":\"\",\"helpurl\":\"\",\"version\":{1},\"last_used\":\"1\"}}", pkg, version);
        }

        static string[] Field(IJSonObject apps, string name)
        {
            // The values of one field from each element of a JSON array, in array order.
            return Enumerable.Range(0, apps.Length).Select(i => apps[i][name].StringValue).ToArray();
        }

        static IJSonObject ReadJson(string path)
        {
            return new JSonReader().ReadAsJSonObject(File.ReadAllText(path));
        }

        [Fact]
        public void AndroidDataKeptInTempComesBackOnTheNextInstall()
        {
            string vmDir = Path.Combine(dataDir, "Android");
            Write(Path.Combine(vmDir, "Data.vdi"), "data");
            Write(Path.Combine(vmDir, "SDCard.vdi"), "sdcard");
            // The generate id must survive the preserve step: GetPreviousGenerateIdValue returns
            // the 1 set here.
            InstallerUtils.SetGenerateIdValue(1);

            // The copies go to tempDir because that is where TEMP points.
            Assert.True(new BSData().PreserveAndroidUserData(dataDir));
            Assert.Equal("data", File.ReadAllText(Path.Combine(tempDir, Strings.TmpVdiData)));
            Assert.Equal(1, InstallerUtils.GetPreviousGenerateIdValue());

            // the uninstall removes the data; a fresh install brings the pair back and drops the backup
            Directory.Delete(dataDir, true);
            Directory.CreateDirectory(vmDir);
            var props = new InstallerProperties { DataDir = dataDir, InstallDir = Path.Combine(root, "ProgramFiles") };
            Assert.True(new BSData().RestoreAndroidUserData(props));
            Assert.Equal("data", File.ReadAllText(Path.Combine(vmDir, "Data.vdi")));
            Assert.Equal("sdcard", File.ReadAllText(Path.Combine(vmDir, "SDCard.vdi")));
            // Restore also records its success per image on the properties.
            Assert.True(props.DataFileRestoreSuccess && props.SdCardFileRestoreSuccess);
            Assert.False(File.Exists(Path.Combine(tempDir, Strings.TmpVdiData)));
            Assert.False(File.Exists(Path.Combine(tempDir, Strings.TmpVdiSDCard)));

            // flat images and no block device tool to convert them: the user is asked whether to go on
            Write(Path.Combine(vmDir, "Data.fs"), "flat");
            Write(Path.Combine(vmDir, "SDCard.fs"), "flat");
            // The Yes answer to the prompt about unconvertible images lets the preserve go on and
            // return true.
            AnswerMessageBox(DialogResult.Yes);
            Assert.True(new BSData().PreserveAndroidUserData(dataDir));
            File.Delete(Path.Combine(vmDir, "Data.fs"));
            File.Delete(Path.Combine(vmDir, "SDCard.fs"));

            // half a pair is no backup: nothing is restored
            File.Delete(Path.Combine(vmDir, "Data.vdi"));
            Write(Path.Combine(tempDir, Strings.TmpVdiData), "half");
            // Restore still returns true even though it skips the lone data image.
            Assert.True(new BSData().RestoreAndroidUserData(props));
            Assert.False(File.Exists(Path.Combine(vmDir, "Data.vdi")));
        }

        [Fact]
        public void GadgetDataKeptInTempIsMergedIntoTheShippedApps()
        {
            string userData = Path.Combine(dataDir, "UserData");
            // Two user apps with system "0" and one shipped app with system "1".
            Write(Path.Combine(userData, @"Gadget/apps.json"), "[" + App("mygame", "0") + "," + App("shippedold", "1") + "," + App("mytool", "0") + "]");
            Write(Path.Combine(userData, @"Gadget/mygame.png"), "icon");
            Write(Path.Combine(userData, @"appSync/sync.db"), "sync");
            Write(Path.Combine(userData, @"Library/lib.txt"), "lib");
            Write(Path.Combine(userData, @"SharedFolder/photo.jpg"), "photo");
            Write(Path.Combine(userData, @"InputMapper/UserFiles/keys.cfg"), "keys");

            // Copies the gadget files and the other user folders into Path.GetTempPath() as
            // BST_<name>_backup entries.
            new BSData().PreserveGadgerUserData(dataDir);
            Assert.True(File.Exists(Path.Combine(Temp, "BST_apps.json_backup")));
            Assert.True(File.Exists(Path.Combine(Temp, @"BST_Library_backup/lib.txt")));

            // the new install ships its own apps.json
            Directory.Delete(userData, true);
            Write(Path.Combine(userData, @"Gadget/apps.json"), "[" + App("shippednew", "1") + "]");
            Assert.True(new BSData().RestoreGadgetUserData(dataDir));

            IJSonObject apps = ReadJson(Path.Combine(userData, @"Gadget/apps.json"));
            // The merge keeps the new install's entries first, then the user's system "0" entries
            // in their old order. shippedold, marked "1", is dropped.
            Assert.Equal(new[] { "shippednew", "mygame", "mytool" }, Field(apps, "name"));
            Assert.Equal("icon", File.ReadAllText(Path.Combine(userData, @"Gadget/mygame.png")));
            Assert.Equal("sync", File.ReadAllText(Path.Combine(userData, @"appSync/sync.db")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(userData, @"Library/lib.txt")));
            Assert.Equal("photo", File.ReadAllText(Path.Combine(userData, @"SharedFolder/photo.jpg")));
            Assert.Equal("keys", File.ReadAllText(Path.Combine(userData, @"InputMapper/UserFiles/keys.cfg")));
            // A full restore deletes every backup entry.
            Assert.Empty(Directory.GetFileSystemEntries(Temp, "BST_*_backup"));

            // a backup file in use is not copied: its backup stays for another try
            string backup = Path.Combine(Temp, "BST_Library_backup");
            Write(Path.Combine(backup, "lib.txt"), "lib2");
            // FileShare.None keeps the file locked until the using block ends, so CopyDir cannot
            // read it.
            using (new FileStream(Path.Combine(backup, "lib.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(BSData.CopyDir(backup, Path.Combine(userData, "Library"), true));
            }
            Assert.Equal("lib2", File.ReadAllText(Path.Combine(backup, "lib.txt")));
        }

        [Fact]
        public void UpgradeMovesTheDisksLogsAndGameManagerAppsFromTheBackup()
        {
            // The upgrade's backup copy of ProgramData, holding all four disk images.
            string backupDir = Path.Combine(root, "ProgramData_backup");
            foreach (string disk in new[] { "Data", "SDCard", "Root", "Prebundled" })
            {
                Write(Path.Combine(backupDir, "Android", disk + ".vdi"), disk);
            }
            Directory.CreateDirectory(Path.Combine(dataDir, "Android"));
            // UpgradeVer is the version that old log names are stamped with below.
            var props = new InstallerProperties { DataDir = dataDir, BackupDataDir = backupDir, UpgradeVer = "2.4.1.100" };

            Assert.True(new BSData().RestoreAndroidUserDataDuringUpgrade(props));
            foreach (string disk in new[] { "Data", "SDCard", "Root", "Prebundled" })
            {
                Assert.Equal(disk, File.ReadAllText(Path.Combine(dataDir, "Android", disk + ".vdi")));
                // The images are moved, not copied, so the backup no longer holds them.
                Assert.False(File.Exists(Path.Combine(backupDir, "Android", disk + ".vdi")));
            }
            // neither a Root/Prebundled pair in the backup nor in the new install: a failure
            props.DataDir = Path.Combine(root, "Other");
            Directory.CreateDirectory(Path.Combine(props.DataDir, "Android"));
            Assert.False(new BSData().RestoreAndroidUserDataDuringUpgrade(props));

            // old logs get the version they were written by, unless they carry one already
            Write(Path.Combine(backupDir, @"Logs/Agent.log"), "a");
            Write(Path.Combine(backupDir, @"Logs/Core_2.3.log"), "c");
            Write(Path.Combine(backupDir, @"Logs/x.log"), "x");
            Directory.CreateDirectory(Path.Combine(dataDir, "Logs"));
            Assert.True(new BSData().RestoreOldLogsDuringUpgrade(backupDir, dataDir, props));
            // Agent.log becomes Agent_2.4.1.100.log, x.log becomes x.log_2.4.1.100.log, and
            // Core_2.3.log keeps its name. Ordinal sorting puts uppercase names before "x".
            Assert.Equal(new[] { "Agent_2.4.1.100.log", "Core_2.3.log", "x.log_2.4.1.100.log" },
                Directory.GetFiles(Path.Combine(dataDir, "Logs")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // a log whose name is taken already stops the restore
            Write(Path.Combine(backupDir, @"Logs/x.log"), "x");
            Assert.False(new BSData().RestoreOldLogsDuringUpgrade(backupDir, dataDir, props));

            // game manager: the user's installed apps first, then the new ones, with icons and cache
            string gmBackup = Path.Combine(root, "GameManager_backup");
            string gmDir = Path.Combine(root, "GameManager");
            Write(Path.Combine(gmBackup, @"UserData/Home/installedApps.json"), "[" + GmApp("com.mine", 1) + "]");
            Write(Path.Combine(gmBackup, @"UserData/Home/com.mine.png"), "png");
            Write(Path.Combine(gmBackup, @"UserData/Cache/page.html"), "cache");
            string homeDir = Path.Combine(gmDir, @"UserData/Home");
            // The new install ships com.mine at version 2 plus com.shipped.
            Write(Path.Combine(homeDir, "installedApps.json"), "[" + GmApp("com.mine", 2) + "," + GmApp("com.shipped", 1) + "]");

            Assert.True(new BSData().RestoreGameManagerDataDuringUpgrade(gmBackup, gmDir));
            IJSonObject apps = ReadJson(Path.Combine(homeDir, "installedApps.json"));
            Assert.Equal(new[] { "com.mine", "com.shipped" }, Field(apps, "pkgName"));
            // The user's entry for com.mine is kept with version 1 from the backup, not the
            // shipped version 2.
            Assert.Equal(1, apps[0]["version"].Int32Value);
            // Entries taken from the new install get their iconUrl rewritten to a file URI of
            // <pkgName>.png in the Home folder.
            Assert.Equal(Utils.GetFileURI(Path.Combine(homeDir, "com.shipped.png")), apps[1]["iconUrl"].StringValue);
            Assert.Equal("png", File.ReadAllText(Path.Combine(homeDir, "com.mine.png")));
            Assert.Equal("cache", File.ReadAllText(Path.Combine(gmDir, @"UserData/Cache/page.html")));
        }

        [Fact]
        public void RegistryBackupOutlivesTheDeleteAndIsPutBack()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath))
            {
                key.SetValue("Version", "2.4.1.100");
                key.SetValue("VersionMajor", 2, RegistryValueKind.DWord);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.Network0RegKeyPath))
            {
                // A multi-string value, used to check that value kinds other than strings survive
                // the backup.
                key.SetValue("InboundRules", new[] { "tcp:5555:5555", "udp:12000:12000" }, RegistryValueKind.MultiString);
            }
            // CreateSubKey returns an open key, so it is closed at once. Only the key's existence
            // matters.
            Registry.ClassesRoot.CreateSubKey(@"Brilalix.Apk\Shell").Close();
            InstallerUtils.SetGenerateIdValue(1);

            Assert.True(InstallerUtils.BackUpRegFile(Strings.RegBasePath));
            Assert.True(InstallerUtils.BackUpRegistryExists(Strings.RegBasePath));
            // GMOldBasePath was never created here, so there is nothing to back up.
            Assert.False(InstallerUtils.BackUpRegFile(Strings.GMOldBasePath));

            InstallerUtils.DeleteBrilalixRegistry();
            Assert.Null(Registry.LocalMachine.OpenSubKey(Strings.RegBasePath));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("Brilalix.Apk"));
            // Like the preserve step, deleting the registry keeps the generate id readable as the
            // previous value.
            Assert.Equal(1, InstallerUtils.GetPreviousGenerateIdValue());

            Assert.True(InstallerUtils.RestoreRegistry(Strings.RegBasePath));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
            {
                Assert.Equal("2.4.1.100", key.GetValue("Version"));
                // The restore keeps the DWord kind; the value does not come back as a string.
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("VersionMajor"));
                Assert.Equal(2, key.GetValue("VersionMajor"));
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.Network0RegKeyPath))
            {
                Assert.Equal(new[] { "tcp:5555:5555", "udp:12000:12000" }, (string[])key.GetValue("InboundRules"));
            }
            // GMOldBasePath was never backed up, so there is nothing to restore.
            Assert.False(InstallerUtils.RestoreRegistry(Strings.GMOldBasePath));
        }

        [Fact]
        public void PartialUpgradeAddsTheUpdateDiskToTheVmConfig()
        {
            string installDir = Path.Combine(root, "ProgramFiles");
            // A VM config template with a single Root.vdi disk on port 0 and @@…@@ placeholders
            // for the devices DLL path, memory size and shared folder.
            Write(Path.Combine(dataDir, @"Android/Android.bstk.in"),
                "<Machine>\n<HardDisks>\n<HardDisk uuid=\"{1}\" location=\"Root.vdi\" format=\"VDI\" type=\"Normal\"/>\n</HardDisks>\n" +
                "<Storage>\n<AttachedDevice type=\"HardDisk\" port=\"0\" device=\"0\">\n<Image uuid=\"{1}\"/>\n</AttachedDevice>\n</Storage>\n" +
                "<Devices path=\"@@HD_PLUS_DEVICES_DLL_PATH@@\" memory=\"@@BST_VM_MEMORY_SIZE@@\" shared=\"@@BST_SHARED_FOLDER@@\"/>\n</Machine>");
            var props = new InstallerProperties { InstallDir = installDir, DataDir = dataDir, IsPartialUpgrade = true };

            // Writes Android.bstk from the .in template. It also writes an Android.bstk.orig copy
            // with the same text, as checked at the end.
            Assert.True(new BrilalixServices(props).InstallVmConfig(installDir, dataDir));
            var doc = new XmlDocument();
            doc.Load(Path.Combine(dataDir, @"Android/Android.bstk"));
            // With IsPartialUpgrade set, an Update.vdi disk is inserted before Root.vdi and
            // attached at port 5, after port 0.
            Assert.Equal(new[] { "Update.vdi", "Root.vdi" },
                doc.SelectNodes("//HardDisk").Cast<XmlElement>().Select(e => e.GetAttribute("location")));
            Assert.Equal(new[] { "0", "5" }, doc.SelectNodes("//AttachedDevice").Cast<XmlElement>().Select(e => e.GetAttribute("port")));
            XmlElement devices = (XmlElement)doc.SelectSingleNode("//Devices");
            // The placeholders are filled in: the DLL path under installDir and the VM memory from
            // Utils.
            Assert.Equal(Path.Combine(installDir, "HD-Plus-Devices.dll"), devices.GetAttribute("path"));
            Assert.Equal(Utils.GetAndroidVMMemory().ToString(), devices.GetAttribute("memory"));
            Assert.Equal(File.ReadAllText(Path.Combine(dataDir, @"Android/Android.bstk.orig")),
                File.ReadAllText(Path.Combine(dataDir, @"Android/Android.bstk")));
        }

        [Fact]
        public void AServiceMarkedForDeletionStopsTheInstall()
        {
            // Returns 0 when no service key carries DeleteFlag.
            Assert.Equal(0, BrilalixServices.CheckForBrilaLixServicesMarkForDeletion());
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceKey))
            {
                key.SetValue("DeleteFlag", 1, RegistryValueKind.DWord);
            }
            Assert.Equal(-30, BrilalixServices.CheckForBrilaLixServicesMarkForDeletion());
        }

        [Fact]
        public void InstallEventAndFailureReportReachTheCloud()
        {
            string log = Path.Combine(root, "Installer.log");
            Write(log, "copying files failed");
            // The installer's own log at its fixed path. The failure report attaches it when no
            // properties are given.
            Write(InstallerUtils.GetInstallerLogPath(), "no properties yet");
            // Three requests: one install event and two failure reports.
            List<string> requests = TestHelpers.CaptureRequests(3, baseUrl =>
            {
                Oem.Instance.CloudBaseUrl = baseUrl;
                var props = new InstallerProperties { InstallerExeName = "Setup-Campaign", LogFilePath = log };
                // The enum name TI_INSTALL is sent as "ti-install".
                InstallationalStats.SendInstallEvent(InstallType.TI_INSTALL.ToString(), InstallStatus.COMPLETED.ToString(), props);
                props.IsUpgradeScenario = true;
                // ReportFailure combines the code and these results in failure_reason, here as "-4
                // , 8". IsUpgradeScenario makes install_type "upgrade".
                props.PreInstallCheckResults = 8;
                InstallationalStats.ReportFailure(-4, props);
                InstallationalStats.ReportFailure(-5, null);
            });
            Assert.Equal(3, requests.Count);

            // Each captured request is split into lines: [0] is the path, [2] the url-encoded form
            // body.
            string[] install = requests[0].Split('\n');
            Assert.Equal("/stats/installstats", install[0]);
            var fields = install[2].Split('&').Select(p => p.Split('=')).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
            Assert.Equal("COMPLETED", fields["install_status"]);
            Assert.Equal("ti-install", fields["install_type"]);
            Assert.Equal("Setup-Campaign", fields["campaign_name"]);
            // app_comm is sent as the text "True".
            Assert.Equal("True", fields["app_comm"]);
            Assert.Equal(Utils.GetUserGUID(), fields["guid"]);

            // Limited to three parts so that the multipart body keeps its own line breaks in
            // failure[2].
            string[] failure = requests[1].Split(new[] { '\n' }, 3);
            Assert.Equal("/stats/installstats", failure[0]);
            Assert.StartsWith("multipart/form-data", failure[1]);
            Assert.Contains("name=\"install_status\"\r\n\r\nFAILED\r\n", failure[2]);
            Assert.Contains("name=\"install_type\"\r\n\r\nupgrade\r\n", failure[2]);
            Assert.Contains("name=\"failure_reason\"\r\n\r\n-4 , 8\r\n", failure[2]);
            Assert.Contains("filename=\"Installer.log\"\r\nContent-Type: text/plain\r\n\r\ncopying files failed", failure[2]);
            Assert.Contains("name=\"failure_reason\"\r\n\r\n-5\r\n", requests[2]);
            Assert.Contains("\r\n\r\nno properties yet", requests[2]);
        }
    }
}
