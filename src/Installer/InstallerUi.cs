/*
 * Hosts the installer's progress window and drives one install attempt from construction to
 * process exit. The constructor runs the pre-install checks on the calling thread and records
 * their result in the shared InstallerProperties without stopping the install, then starts a
 * BackgroundWorker. The work handler runs a cleanup or service check, an optional backup for
 * upgrades, and deployment, and rolls back on any failure after that first step. Progress reports
 * update the bar and label on the UI thread. The completion handler reports the outcome and ends
 * the process with the result code as its exit code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.InstallerUtils;

namespace BrilaLix.hyperDroid.Installer
{
    class InstallerUi : Form
    {
        /// <summary>
        /// Static reference to the most recently constructed form, so HideInstallaterForm can reach
        /// it from code that holds no instance.
        /// </summary>
        private static InstallerUi sInstallerForm;
        private InstallerProperties installerProperties;
        private BackgroundWorker bwInstallProduct;
        private ProgressBar progressBar;
        private Label stageLabel;

        #region Constructors
        public InstallerUi(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
            sInstallerForm = this;
            Text = "BrilaLix Installer";
            ClientSize = new Size(420, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            stageLabel = new Label { Left = 12, Top = 12, Width = 396, Text = "Installing BrilaLix..." };
            progressBar = new ProgressBar { Left = 12, Top = 40, Width = 396 };
            Controls.Add(stageLabel);
            Controls.Add(progressBar);
            // The window is shown only when the OEM setting allows UI; otherwise the form stays
            // hidden while the worker runs.
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                Show();
            }

            RunPreInstallChecks();

            bwInstallProduct = new BackgroundWorker();
            bwInstallProduct.WorkerReportsProgress = true;
            bwInstallProduct.DoWork += InstallProduct;
            bwInstallProduct.ProgressChanged += InstallProgressChanged;
            bwInstallProduct.RunWorkerCompleted += InstallCompleted;
            // The worker starts only after the checks finish, so PreInstallCheckResults is already
            // set before any install step runs.
            bwInstallProduct.RunWorkerAsync();
        }
        #endregion

        public static void HideInstallaterForm()
        {
            if (sInstallerForm != null && sInstallerForm.IsHandleCreated)
            {
                // Invoke runs Hide on the form's UI thread and needs a window handle, which is why
                // IsHandleCreated is tested first.
                sInstallerForm.Invoke(new MethodInvoker(sInstallerForm.Hide));
            }
        }

        private void RunPreInstallChecks()
        {
            string reason = "";
            // A nonzero result is a bit mask of failed checks, and reason collects one localized
            // line per failure.
            installerProperties.PreInstallCheckResults = new PreInstallChecks(installerProperties).PerformPreInstallChecks(ref reason);
            if (installerProperties.PreInstallCheckResults != 0)
            {
                Logger.Info("PreInstall checks returned {0}, reason: {1}", installerProperties.PreInstallCheckResults, reason);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    MessageBox.Show(reason, "BrilaLix Installer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void InstallProduct(object sender, DoWorkEventArgs e)
        {
            int ret;
            try
            {
                // Recovery mode cleans up the previous installation; otherwise the code checks
                // whether a product service is pending deletion. A nonzero result from either
                // returns at once, before any backup or rollback.
                if (installerProperties.IsRecoverMode)
                {
                    ret = new RecoverMode().CleanUpPreviousInstallation();
                }
                else
                {
                    ret = BrilalixServices.CheckForBrilaLixServicesMarkForDeletion();
                }
                if (ret != 0)
                {
                    Logger.Error("a service is marked for deletion, returning {0}", ret);
                    e.Result = ret;
                    return;
                }

                if (installerProperties.IsUpgradeScenario)
                {
                    // Backup paths are the originals with "_Backup" appended, e.g. C:\Data becomes
                    // C:\Data_Backup. The trailing backslash is trimmed from the game manager dir
                    // so that C:\GM\ gives C:\GM_Backup rather than C:\GM\_Backup.
                    installerProperties.BackupInstallDir = installerProperties.InstallDir + "_Backup";
                    installerProperties.BackupDataDir = installerProperties.DataDir + "_Backup";
                    if (!string.IsNullOrEmpty(installerProperties.PrevVersionGameManagerDir))
                    {
                        installerProperties.BackupGameManagerDir = installerProperties.PrevVersionGameManagerDir.TrimEnd('\\') + "_Backup";
                    }
                    ret = new CreateBackup(bwInstallProduct, installerProperties).CreateProductBackUp();
                }
                // Deployment runs only if the backup succeeded. For a fresh install it always
                // runs, because ret is still 0 here.
                if (ret == 0)
                {
                    ret = new DeployProduct(bwInstallProduct, installerProperties).StartDeployment();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Installation failed err:{0}", ex.ToString());
                ret = (int)ErrorCodes.UnhandledException;
            }

            // Any failure from backup, deployment or an exception is undone by the rollback that
            // matches the scenario. The rollback outcome is only logged, and the original error
            // code is kept.
            if (ret != 0)
            {
                Logger.Info("Installation failed with error {0}, rolling back", ret);
                RollBack rollBack = new RollBack(bwInstallProduct, installerProperties);
                bool rolledBack = installerProperties.IsUpgradeScenario ? rollBack.RollBackUpgrade() : rollBack.RollBackFreshInstall();
                Logger.Info("Rollback returned {0}", rolledBack);
            }
            e.Result = ret;
        }

        private void InstallProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reporters must pass a percentage within the bar's range (0 to 100 by default) and a
            // string as the user state, or this handler throws on the UI thread.
            progressBar.Value = e.ProgressPercentage;
            stageLabel.Text = (string)e.UserState;
        }

        private void InstallCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            int ret = (int)e.Result;
            if (ret == 0)
            {
                Logger.Info("Installation completed successfully");
                InstallationalStats.SendInstallEvent(InstallType.TI_INSTALL.ToString(), InstallStatus.COMPLETED.ToString(), installerProperties);
                if (installerProperties.IsLaunchAppPlayerOnInstallation)
                {
                    try
                    {
                        Process.Start(Path.Combine(installerProperties.InstallDir, "HD-StartLauncher.exe"));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to start HD-StartLauncher err:{0}", ex.ToString());
                    }
                }
            }
            else
            {
                // On failure the UI is hidden before the error box so the message is not shown
                // over a stalled progress window.
                InstallationalStats.ReportFailure(ret, installerProperties);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    Hide();
                    MessageBox.Show("Failed to install BrilaLix. error: " + ret, "BrilaLix Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            Logger.Info("Installer exiting with code {0}", ret);
            // Exits the whole process with ret, so 0 signals success to whatever launched the
            // installer.
            Environment.Exit(ret);
        }
    }
}
