/*
 * xUnit tests that pin down how the Common and InstallerUtils libraries behave against Mono's
 * registry, the temp folder and the shared Oem.Instance. Each test class instance makes its own
 * temp folder, and Dispose deletes it along with the product and codes registry keys. Tests that
 * change shared state (Oem.Instance, environment variables, the logger's path) put it back in
 * finally blocks so that later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;
using CodeTitans.JSon;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    // The Common library's rules that the install jobs rest on.
    public class CommonTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "CommonTests-" + Guid.NewGuid().ToString("N"));

        public CommonTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Passing false lets a key that a test never created be skipped instead of throwing.
            Registry.LocalMachine.DeleteSubKeyTree(Strings.RegBasePath, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BrilaLixCodes", false);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LoggerWritesTextWithBracesAsItIsAndFormatsOnlyWithArgs()
        {
            // Logging starts with no file. The Info call below must neither fail nor reach the log
            // opened next, which is why lines[0] is the braces line.
            Logger.InitLogAtPath(null, "Test");
            Logger.Info("no log file yet {0}", 1);
            string log = Path.Combine(dir, "test.log");
            Logger.InitLogAtPath(log, "Test");
            try
            {
                // With no arguments, the text must be written as it is. If it went through
                // string.Format, the braces would throw a FormatException.
                Logger.Info("Got resp: {\"country\":\"IN\"}");
                Logger.Error("code {0} in {1}", -6, "Deploy");
                // Four threads write 50 lines each, so exactly 200 DEBUG lines prove that
                // concurrent writers neither lose nor split a line.
                Thread[] threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
                {
                    for (int i = 0; i < 50; i++)
                    {
                        Logger.Debug("thread line");
                    }
                })).ToArray();
                Array.ForEach(threads, t => t.Start());
                Array.ForEach(threads, t => t.Join());
            }
            finally
            {
                // The path is reset even if a step throws, so later tests stop logging into a
                // folder that Dispose deletes.
                Logger.InitLogAtPath(null, "Test");
            }
            string[] lines = File.ReadAllLines(log);
            // Each line carries some prefix before the level, so only the line's end is compared.
            Assert.EndsWith("INFO Got resp: {\"country\":\"IN\"}", lines[0]);
            Assert.EndsWith("ERROR code -6 in Deploy", lines[1]);
            Assert.Equal(200, lines.Count(l => l.EndsWith("DEBUG thread line")));
        }

        [Fact]
        public void OemCfgSetsItsKeysAndLeavesDefaultsForTheOthers()
        {
            string cfg = Path.Combine(dir, "Oem.cfg");
            // The file holds a comment line, an unknown key (NotAKey) that must be ignored, and
            // leaves out keys such as CustomDPI that must keep their defaults.
            File.WriteAllLines(cfg, new string[]
            {
                "# a comment",
                "OEM=acme",
                "WindowsOEMFeatures=21474836483",
                "AndroidFeatureBits=1",
                "IsOemWithGameManagerData=true",
                "IsShowUIDuringInstallationUninstallation=false",
                "DeleteDesktopShortcutFileNames=Old.lnk, Older.lnk",
                "CloudBaseUrl=http://127.0.0.1:1",
                "NotAKey=1"
            });
            // The non-public constructor takes a config path and is reached by reflection, so the
            // shared Oem.Instance is left untouched.
            Oem oem = (Oem)Activator.CreateInstance(typeof(Oem), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { cfg }, null);
            Assert.Equal("acme", oem.OEM);
            // 21474836483 is 5 * 2^32 + 3 (0x500000003), which exceeds a uint, so this proves the
            // value is parsed as 64-bit.
            Assert.Equal(21474836483ul, oem.WindowsOEMFeatures);
            Assert.Equal(1u, oem.AndroidFeatureBits);
            Assert.True(oem.IsOemWithGameManagerData);
            Assert.False(oem.IsShowUIDuringInstallationUninstallation);
            // The comma-separated list is split and the spaces around each name are trimmed.
            Assert.Equal(new List<string> { "Old.lnk", "Older.lnk" }, oem.DeleteDesktopShortcutFileNames);
            Assert.Equal("http://127.0.0.1:1", oem.CloudBaseUrl);
            Assert.True(oem.IsCreateControlPanelUninstallEntry);
            Assert.Equal("", oem.CustomDPI);

            // A config file that does not exist gives every default, including an empty list
            // rather than null.
            Oem none = (Oem)Activator.CreateInstance(typeof(Oem), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Path.Combine(dir, "missing.cfg") }, null);
            Assert.Equal("https://cloud.example", none.CloudBaseUrl);
            Assert.Empty(none.DeleteDesktopShortcutFileNames);
        }

        [Fact]
        public void FeaturesSplitIntoHighAndLowWordsAndAreReadFromTheOem()
        {
            uint high, low;
            // The upper 32 bits become high (5) and the lower 32 bits become low (0x20000003).
            Features.GetHighLowFeatures(0x0000000520000003ul, out high, out low);
            Assert.Equal(5u, high);
            Assert.Equal(0x20000003u, low);

            // Oem.Instance is shared by every test, so its value is saved and restored in finally.
            ulong saved = Oem.Instance.WindowsOEMFeatures;
            try
            {
                Oem.Instance.WindowsOEMFeatures = 0x0000000520000003ul;
                // 536870912 is 0x20000000, a bit set in the low word. 4 is not among the low
                // word's bits, which are 0x20000000, 2 and 1.
                Assert.True(Features.IsFeatureEnabled(536870912ul));
                Assert.False(Features.IsFeatureEnabled(4ul));
            }
            finally
            {
                Oem.Instance.WindowsOEMFeatures = saved;
            }
        }

        [Fact]
        public void GuidOutlivesTheProductRegistryAndIsMadeAnewOnlyWhenMissing()
        {
            // With the backup key removed, the first call has to make a fresh GUID.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BrilaLixGuid", false);
            Guid first, again;
            bool isNew;
            Interop.UUID.GetGuidAndMakeBackup(out first, out isNew);
            Assert.True(isNew);

            // Creating and then deleting the product key mimics an uninstall. The GUID must come
            // back unchanged from its backup, and isNew must be false.
            Registry.LocalMachine.CreateSubKey(Strings.RegBasePath).Close();
            Registry.LocalMachine.DeleteSubKeyTree(Strings.RegBasePath);
            Interop.UUID.GetGuidAndMakeBackup(out again, out isNew);
            Assert.False(isNew);
            Assert.Equal(first, again);
            Assert.Equal(first.ToString(), Utils.GetUserGUID());
        }

        [Fact]
        public void FoldersAndEngineFollowTheInstalledProductsRegistry()
        {
            // These expect no product key yet, which every Dispose here makes sure of.
            Assert.Equal("", Utils.GetInstallDir());
            Assert.Equal("", Utils.GetDataDir());
            Assert.True(Strings.IsEngineLegacy());
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath))
            {
                // Once DataDir is set, creating GadgetDir must produce UserData/Gadget under it.
                key.SetValue("DataDir", Path.Combine(dir, "Data") + @"\");
            }
            Utils.SetEngineRegistry("plus");
            Assert.False(Strings.IsEngineLegacy());
            Directory.CreateDirectory(Strings.GadgetDir);
            Assert.True(Directory.Exists(Path.Combine(dir, "Data", "UserData", "Gadget")));
            Assert.StartsWith(Utils.GetDataDir(), Strings.BstAndroidDir);
        }

        [Fact]
        public void GameManagerAppIsAddedAndStampedInTheShapeGmJsonUtilsReads()
        {
            // GameManagerHomeDir is read only after InstallDir is set, so the JSON placed there is
            // the file that GMAppsManager edits.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.GMBasePath))
            {
                key.SetValue("InstallDir", Path.Combine(dir, "BrilalixGameManager"));
            }
            string home = Strings.GameManagerHomeDir;
            Directory.CreateDirectory(home);
            string json = Path.Combine(home, "installedApps.json");
            // The existing entry must survive the edits, keeping its order and its last_used
            // value.
            File.WriteAllText(json, "[{\"title\":\"Old\",\"pkgName\":\"com.old\",\"activity\":\"A\",\"iconUrl\":\"i\",\"apkUrl\":\"\"," +
                "\"helpurl\":\"\",\"version\":3,\"last_used\":\"2015-01-01 10:00:00\"}]");

            GMAppsManager manager = new GMAppsManager(GMAppsManager.JSON_TYPE_INSTALLED_APPS);
            // The version is passed as the string "7" but must be stored as a number, because it
            // is read back as the int 7.
            manager.AddToJson(new GMAppInfo("Game", "file:///game.png", "com.game", "Main", "", "", "7"));
            manager.UpdateAppTimeStamp("com.game");

            GmJsonUtils.App[] apps = GmJsonUtils.GetJson(new JSonReader().ReadAsJSonObject(File.ReadAllText(json)));
            Assert.Equal(2, apps.Length);
            Assert.Equal("com.old", apps[0].pkgName);
            Assert.Equal("2015-01-01 10:00:00", apps[0].last_used);
            Assert.Equal(new object[] { "Game", "com.game", "Main", "file:///game.png", 7 },
                new object[] { apps[1].title, apps[1].pkgName, apps[1].activity, apps[1].iconUrl, apps[1].version });
            // The timestamp's value is not fixed, so the test checks only that one was written.
            Assert.False(string.IsNullOrEmpty(apps[1].last_used));
        }

        [Fact]
        public void CodesComeFromTheirBackupAndTheCountryFromTheLanguage()
        {
            Utils.BackUpCaCode("404");
            Utils.BackUpPCode("ab");
            Utils.BackUpCaSelector("sel");
            // Backing up a null PCode makes pCode come from the argument "upgrade". caCode and
            // caSelector still come from their backups, and the country "IN" comes from "en-IN".
            Utils.BackUpPCode(null);
            string caCode, pCode, country, caSelector, noDroidG;
            Utils.GetCodesAndCountryInfo(out caCode, out pCode, out country, out caSelector, out noDroidG, "en-IN", "upgrade");
            Assert.Equal(new string[] { "404", "upgrade", "IN", "sel", "" }, new string[] { caCode, pCode, country, caSelector, noDroidG });
        }

        [Fact]
        public void GlCheckReadsTheToolsLinesAndFailsOnItsExitCodeOrAbsence()
        {
            string tool = Path.Combine(dir, "HD-GLCheck.exe");
            // A shell script stands in for the tool. It prints four key=value lines and exits with
            // $GLCHECK_EXIT, and chmod makes it runnable.
            File.WriteAllText(tool, "#!/bin/sh\necho GlRenderMode=4\necho Vendor=Mesa\necho Renderer=llvmpipe\necho Version=4.5\nexit $GLCHECK_EXIT\n");
            Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            int mode;
            string vendor, renderer, version;
            try
            {
                Environment.SetEnvironmentVariable("GLCHECK_EXIT", "0");
                Assert.True(Utils.CheckSupportedGlRenderMode(out mode, out vendor, out renderer, out version, dir));
                Assert.Equal(new object[] { 4, "Mesa", "llvmpipe", "4.5" }, new object[] { mode, vendor, renderer, version });
                Environment.SetEnvironmentVariable("GLCHECK_EXIT", "1");
                // The same lines printed with exit code 1 must still count as a failure.
                Assert.False(Utils.CheckSupportedGlRenderMode(out mode, out vendor, out renderer, out version, dir));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GLCHECK_EXIT", null);
            }
            // A folder without the tool gives false instead of throwing.
            Assert.False(Utils.CheckSupportedGlRenderMode(out mode, out vendor, out renderer, out version, Path.Combine(dir, "none")));
        }

        [Fact]
        public void MissingWindowsToolsLeavePortsReservedAndConversionsFailed()
        {
            // Port reservation still reports true, while the block-device conversion and the
            // user-data upgrade must report false.
            Assert.True(Utils.ReserveHTTPPorts());
            Assert.False(Utils.ConvertSparseToVdi(Path.Combine(dir, "HD-BlockDeviceTool.exe"), "a", "b", Strings.DataVdiUUID));
            Assert.False(Utils.UpgradeAndroidUserData("a", "b", "c", "d", false));
        }

        [Fact]
        public void SecondProcessSeesTheLockTheFirstHolds()
        {
            // The random suffix keeps the lock name from clashing with other runs.
            string name = @"Global\CommonTestsLock" + Guid.NewGuid().ToString("N");
            Mutex mutex, again;
            // The first call finds the lock free and takes it. A second call in the same process
            // must already see it as held.
            Assert.False(Utils.IsAlreadyRunning(name, out mutex));
            Assert.True(Utils.IsAlreadyRunning(name, out again));
            string common = typeof(Utils).Assembly.Location;
            // Mono's csharp tool runs a one-line script that references the Common assembly in a
            // separate process. It must print True, proving the lock is visible across processes.
            ProcessStartInfo psi = new ProcessStartInfo("csharp", string.Format("-r:\"{0}\" -e \"System.Threading.Mutex m; " +
                "print(BrilaLix.hyperDroid.Common.Utils.IsAlreadyRunning(@\\\"{1}\\\", out m));\"", common, name));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            try
            {
                using (Process child = Process.Start(psi))
                {
                    string output = child.StandardOutput.ReadToEnd();
                    child.WaitForExit();
                    Assert.Equal("True", output.Trim());
                }
            }
            finally
            {
                // This removes the lock file left in the temp folder, whose name is the mutex name
                // with '\' turned into '_' plus ".lock".
                File.Delete(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock"));
            }
        }

        [Fact]
        public void LocaleTextsCoverEveryPreInstallCheckCode()
        {
            // An unknown key comes back unchanged, so the NotEqual checks below mean a real text
            // exists.
            Assert.Equal("NO_SUCH_KEY", BrilaLix.hyperDroid.Locale.Strings.GetLocalizedString("NO_SUCH_KEY"));
            Assert.NotEqual("AndroidDataBackUpFailed", BrilaLix.hyperDroid.Locale.Strings.AndroidDataBackUpFailed);
            // The '+' marks each enum as a nested type. GetType with true throws if either
            // assembly or type is missing.
            string[] enums = { "BrilaLix.hyperDroid.Installer.PreInstallChecks+PreInstallCheckCode, Installer",
                "BrilaLix.hyperDroid.PreInstallChecker.PreInstallChecks+PreInstallCheckCode, PreInstallChecker" };
            foreach (string name in Enum.GetNames(Type.GetType(enums[0], true)).Concat(Enum.GetNames(Type.GetType(enums[1], true))))
            {
                Assert.NotEqual(name, BrilaLix.hyperDroid.Locale.Strings.GetLocalizedString(name));
            }
        }

        [Fact]
        public void ClientPostsFormFieldsAndUploadsFieldsWithTheFile()
        {
            Dictionary<string, string> fields = new Dictionary<string, string> { { "install_status", "FAILED" }, { "failure_reason", "-6 , 32" } };
            string logFile = Path.Combine(dir, "Installer.log");
            File.WriteAllText(logFile, "line one\nline {two}\n");
            // Each captured request is split at its first two newlines. The second part is the
            // content type and the rest is the body.
            List<string> requests = TestHelpers.CaptureRequests(2, baseUrl =>
            {
                string url = baseUrl + "/stats/installstats";
                Assert.Equal("ok0", HTTP.Client.Post(url, fields, null, false, 10000));
                // The log stays open for writing with ReadWrite sharing, so the uploader has to
                // read a file that another handle still holds.
                using (new FileStream(logFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    Assert.Equal("ok1", HTTP.Client.HTTPGaeFileUploader(url, fields, null, logFile, "text/plain", false));
                }
            });
            string[] post = requests[0].Split(new[] { '\n' }, 3);
            string[] upload = requests[1].Split(new[] { '\n' }, 3);
            Assert.Equal("application/x-www-form-urlencoded", post[1]);
            // Space encodes as %20 and the comma as %2C, so "-6 , 32" becomes -6%20%2C%2032.
            Assert.Equal("install_status=FAILED&failure_reason=-6%20%2C%2032", post[2]);
            Assert.StartsWith("multipart/form-data; boundary=", upload[1]);
            Assert.Contains("name=\"failure_reason\"\r\n\r\n-6 , 32\r\n", upload[2]);
            // The file's bytes must be sent unchanged, braces included, with its file name and the
            // given content type.
            Assert.Contains("name=\"file\"; filename=\"Installer.log\"\r\nContent-Type: text/plain\r\n\r\nline one\nline {two}\n", upload[2]);
        }
    }
}
