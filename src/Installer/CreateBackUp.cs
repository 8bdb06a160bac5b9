/*
 * Backs up the installed product before an upgrade. CreateProductBackUp reports the backup stage,
 * stops the running product and saves the data handled by BSData. It then backs up the registry
 * and copies the install, data and game-manager folders to their backup locations from
 * InstallerProperties. The steps run in a fixed order, and the first one that fails ends the run
 * with its error code.
 */
using System;
using System.ComponentModel;
using BrilaLix.hyperDroid.InstallerUtils;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.Installer
{
	using InstallerUtils = global::BrilaLix.hyperDroid.InstallerUtils.InstallerUtils;
	class CreateBackup
	{
		private BackgroundWorker bwInstallProduct;
	    private InstallerProperties installerProperties;
		#region Constructors
		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="bwInstallProduct">A background worker object</param>
		/// <param name="installerProperties">Properties of the current installation</param>
		public CreateBackup(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
		{
			this.bwInstallProduct = bwInstallProduct;
			this.installerProperties = installerProperties;
		}
		#endregion

        /// <summary>
        /// Backs up the RegBasePath registry tree first, then the GMOldBasePath tree. The second
        /// backup runs only for OEMs with game-manager data that have a non-empty
        /// PrevVersionGameManagerDir. It returns false at the first failed backup.
        /// </summary>
        private bool CreateRegFileBackup()
        {
            Logger.Info("CreateRegFileBackup start");
            if (!InstallerUtils.BackUpRegFile(Strings.RegBasePath))
            {
                Logger.Error("RegistryBackup step failed");
                return false;
            }
            if (Oem.Instance.IsOemWithGameManagerData && !String.IsNullOrEmpty(installerProperties.PrevVersionGameManagerDir))
            {
                Logger.Info("backing up gamemanager old registry files");
                if (!InstallerUtils.BackUpRegFile(Strings.GMOldBasePath))
                {
                    Logger.Error("Registry gamemanager back up failed");
                    return false;
                }
            }
            Logger.Info("CreateRegFileBackup end");
            return true;
        }


        public int CreateProductBackUp()
        {	
            Logger.Info("CreateProductBackUpAndUninstall start");
			bwInstallProduct.ReportProgress((int)InstallerStagePercentages.CREATE_BACKUP, InstallerStages.CREATE_BACKUP.ToString());

			//quit brilalix
			InstallerUtils.QuitBrilalixHard();
			//Back up data
			BSData bsData = new BSData();
			// This runs before the registry and folder backups, so it has already happened if any
			// of them fails.
			bsData.BackUpCaCodePCodeNCaSelector();

			// A failed registry backup returns before any folder is copied.
			if (!CreateRegFileBackup())
			{
				return (int)CreateBrilaLixError.BACKUP_INSTALLED_REGISTRY_FAILED;
			}
			if (!bsData.BackUpPreviousFoldersDuringUpgrade(installerProperties.InstallDir, installerProperties.BackupInstallDir))
			{
				return (int)CreateBrilaLixError.BACKUP_INSTALL_DIR_FAILED;
			}
            if (!bsData.BackUpPreviousFoldersDuringUpgrade(installerProperties.DataDir, installerProperties.BackupDataDir))
            {
                return (int)CreateBrilaLixError.BACKUP_DATA_DIR_FAILED;
            }

            // The condition checks BackupGameManagerDir, but the copy reads from
            // PrevVersionGameManagerDir.
            if (Oem.Instance.IsOemWithGameManagerData && !String.IsNullOrEmpty(installerProperties.BackupGameManagerDir))
            {
                Logger.Info("backing up previous gamemanagerDir");
                if (!bsData.BackUpPreviousFoldersDuringUpgrade(installerProperties.PrevVersionGameManagerDir, installerProperties.BackupGameManagerDir))
                {
                    return (int)CreateBrilaLixError.BACKUP_GAMEMANAGER_DIR_FAILED;
                }
            }

            Logger.Info("CreateProductBackUpAndUninstall end");
            // 0 means every backup step completed.
            return 0;
		}
	}
}
