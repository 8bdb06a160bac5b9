/*
 * Chooses the install and data folders, logs them, and runs PreInstallChecks on them. The checks'
 * result becomes the process exit code, and their reason text goes to standard output.
 */
using System;
using System.IO;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.PreInstallChecker
{
    class Program
    {
        static int Main(string[] args)
        {
            Logger.InitLogAtPath(InstallerUtils.InstallerUtils.GetInstallerLogPath(), "PreInstallChecker");
            string installDir, dataDir;
            // Two or more arguments set both folders, and any extra arguments are ignored. A
            // single argument falls through to the defaults below.
            if (args.Length >= 2)
            {
                installDir = args[0];
                dataDir = args[1];
            }
            else if (Oem.Instance.IsOemWithGameManagerData || Oem.Instance.IsUseProgramFilesAsInstallDir)
            {
                // On a 64-bit OS the 32-bit Program Files folder is used.
                string programFiles = Environment.GetEnvironmentVariable(Utils.IsOs64Bit() ? "ProgramFiles(x86)" : "ProgramFiles");
                installDir = Path.Combine(programFiles, "Brilalix");
                dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brilalix");
            }
            else
            {
                // The default is two folders beside the running executable.
                installDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramFiles");
                dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramData");
            }
            Logger.Info("installDir = {0}, dataDir = {1}", installDir, dataDir);

            string reason = "";
            int compatibility = new PreInstallChecks(null, installDir, dataDir).PerformPreInstallChecks(ref reason);
            // Write adds no newline, so a caller reading standard output gets only the reason,
            // which is empty unless the checks set it.
            Console.Write(reason);
            return compatibility;
        }
    }
}
