/*
 * Runs the built PreInstallChecker.exe under mono from a temporary folder holding copies of every
 * DLL, the exe and the en-US locale file, with an Oem.cfg that asks for .NET 4.5, after writing a
 * .NET 4 "Full" entry with the given version into the machine registry. It then reads the
 * "Compatible" value the checker leaves under the current user's BrilaLix key and compares it with
 * the exit code and the console output. The finally block removes the NDP registry tree, the
 * "Compatible" value and the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    // PreInstallChecker.exe run under mono from a copy of the tests' output folder whose Oem.cfg asks for .NET 4.5.
    public class PreInstallCheckerTests
    {
        /// <summary>
        /// The test output folder, which is the source of the exe, the DLLs and the locale file
        /// copied below.
        /// </summary>
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        const string NdpPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
        const string RegBasePath = @"Software\BrilaLix";

        /// <summary>
        /// 4.0.30319 is older than 4.5, so it should be flagged; 4.8.04084 is newer, so it should
        /// not.
        /// </summary>
        [Theory]
        [InlineData("4.0.30319", true)]
        [InlineData("4.8.04084", false)]
        public void ExeSetsTheDotNet45BitWhenTheOemNeedsItAndTheVersionIsOlder(string version, bool flagged)
        {
            // A fresh random folder per run, so the two theory cases never share files.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "Locale"));
            // Recorded so that cleanup deletes the machine-wide BrilaLix key only if this test
            // created it.
            bool hadBaseKey = Registry.LocalMachine.OpenSubKey(RegBasePath) != null;
            try
            {
                foreach (string file in Directory.GetFiles(Base, "*.dll"))
                {
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                }
                File.Copy(Path.Combine(Base, "PreInstallChecker.exe"), Path.Combine(dir, "PreInstallChecker.exe"));
                File.Copy(Path.Combine(Base, "Locale", "en-US.txt"), Path.Combine(dir, "Locale", "en-US.txt"));
                File.WriteAllText(Path.Combine(dir, "Oem.cfg"), "IsDotnet4Point5Required=true\n");
                // Install=1 plus Version is the entry the checker is expected to read to detect
                // the installed framework.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(NdpPath + @"\v4\Full"))
                {
                    key.SetValue("Install", 1, RegistryValueKind.DWord);
                    key.SetValue("Version", version);
                }

                var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "PreInstallChecker.exe") + "\" \"" + dir + "\" \"" + dir + "\"");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                // Lets mono resolve Windows-style paths without regard to case or slash direction.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                // Redirects the checker's temporary files into dir, so the final Directory.Delete
                // removes them too.
                info.EnvironmentVariables["TEMP"] = dir;
                string output;
                int exitCode;
                using (Process checker = Process.Start(info))
                {
                    // Reading all the output before WaitForExit keeps a full stdout pipe from
                    // blocking the child.
                    output = checker.StandardOutput.ReadToEnd();
                    checker.WaitForExit();
                    exitCode = checker.ExitCode;
                }

                int compatible;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegBasePath))
                {
                    compatible = (int)key.GetValue("Compatible");
                }
                // an exit status on Linux keeps only the low 8 bits; the registry keeps them all
                Assert.Equal(compatible & 0xFF, exitCode & 0xFF);
                // Bit 9 is 512, so Compatible=0x200 gives a nonzero result, while the low-byte
                // check above still sees 0.
                Assert.Equal(flagged, (compatible & (1 << 9)) != 0);
                Assert.Equal(flagged, output.Contains(BrilaLix.hyperDroid.Locale.Strings.GetLocalizedString("DOTNET45_REQUIRED")));
            }
            finally
            {
                // Deletes the whole NDP tree, whatever it held before the test.
                Registry.LocalMachine.DeleteSubKeyTree(NdpPath, false);
                if (!hadBaseKey)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(RegBasePath, false);
                }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegBasePath, true))
                {
                    // key is null when the checker never created the user key, and the ?. skips
                    // the delete.
                    key?.DeleteValue("Compatible", false);
                }
                Directory.Delete(dir, true);
            }
        }
    }
}
