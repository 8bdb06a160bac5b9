using System;
using System.IO;
using System.Media;
using System.Windows.Forms;
using BrilaLix.hyperDroid.InstallerUtils;
using BrilaLix.hyperDroid.Common;
using System.ComponentModel;

namespace BrilaLix.hyperDroid.Installer
{
    using InstallerUtils = global::BrilaLix.hyperDroid.InstallerUtils.InstallerUtils;
    class RollBack
    {
        private BackgroundWorker bwInstallProduct;
        private InstallerProperties installerProperties;

        #region Constructors
        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="bwInstallProduct">A background worker object</param>
        /// <param name="installerProperties">Properties of the current installation</param>
        public RollBack(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
        {
            this.bwInstallProduct = bwInstallProduct;
            this.installerProperties = installerProperties;
        }
        #endregion

        #region Rollback Methods
        /// <summary>
        /// This method will roll back the brilalix installation when fresh isntall has failed
        /// Things to be done here:
        /// 1. delete registries
        /// 2. delete files and folders
        /// we dont touch the drivers for this version
        /// </summary>
        /// <returns></returns>
        internal bool RollBackFreshInstall()
        {
            Logger.Info("Inside RollBackFreshInstall");
            bwInstallProduct.ReportProgress((int)InstallerStagePercentages.CREATE_BRILALIX_REGISTRY, InstallerStages.CREATE_BRILALIX_REGISTRY.ToString());
            if (Oem.Instance.IsTagTextFilePresentForOem)
            {
                string tagDir = AppDomain.CurrentDomain.BaseDirectory;
                Logger.Info("the tag File  directory is " + tagDir);

                string filePath = Path.Combine(tagDir, "tag.txt");
                if (!File.Exists(filePath))
                {
                    Logger.Info("Unable to find the tag file so RollBack will not work.");
                    return false;
                }
            }

            //quit BrilaLix
            InstallerUtils.QuitBrilalixHard();

            //delete the services installed while installation
            BrilalixServices bsServices = new BrilalixServices(installerProperties);
            bsServices.UninstallBrilalixServices();
            try
            {
                // first unregister all the dlls which are currently registered by hdproxy.dll
                Utils.DeregisterComComponents(installerProperties.InstallDir);
            }
            catch (Exception)
            {
                Logger.Error("Error in deregisterComComponent");
            }

            if (installerProperties.DataFileRestoreSuccess)
            {
                Logger.Info("inside data rollback back to temp");
                string prevDataVdiFotFresh = Path.Combine(installerProperties.DataDir, "Android\\Data.vdi");
                string tempPath = System.Environment.GetEnvironmentVariable("TEMP");
                string tempDataVdiForFresh = Path.Combine(tempPath, Strings.TmpVdiData);
                // as this is fresh install and no clear data produr the software was running here, this vdi data should be
                // persistent
                InstallerUtils.FileMoveThenCopy(prevDataVdiFotFresh, tempDataVdiForFresh, installerProperties);
            }

            if (installerProperties.SdCardFileRestoreSuccess)
            {
                Logger.Info("inside sdcard rollback back to temp");
                string prevDataVdiFotFresh = Path.Combine(installerProperties.DataDir, "Android\\SDCard.vdi");
                string tempPath = System.Environment.GetEnvironmentVariable("TEMP");
                string tempDataVdiForFresh = Path.Combine(tempPath, Strings.TmpVdiSDCard);
                // as this is fresh install and no clear data produr the software was running here, this vdi data should be
                // persistent
                InstallerUtils.FileMoveThenCopy(prevDataVdiFotFresh, tempDataVdiForFresh, installerProperties);
            }

            bwInstallProduct.ReportProgress((int)InstallerStagePercentages.ROLLBACK_DELETE_FILES_FOLDERS, InstallerStages.ROLLBACK_DELETE_FILES_FOLDERS.ToString());
            try
            {
                    InstallerUtils.DeleteBrilalixRegistry();
                    InstallerUtils.DeleteBrilaLixFolders(installerProperties.InstallDir, installerProperties.DataDir, installerProperties.GameManagerDir);
                    Logger.Info("Done RollBackFreshInstall");
            }
            catch (Exception ex)
            {
                Logger.Info("Ignoring error in deleting registries and brilalix folders ex :{0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// importtant steps to remember
        /// Remove the registries created newly.
        /// Move the x.backup to xx
        /// restore the backup files from back up to install/data directory
        /// </summary>
        /// <returns></returns>
        internal bool RollBackUpgrade()
        {
            try
            {
                Logger.Info("Inside RollBackUpgrade");
                bwInstallProduct.ReportProgress((int)InstallerStagePercentages.CREATE_BRILALIX_REGISTRY, InstallerStages.CREATE_BRILALIX_REGISTRY.ToString());

                //quit BrilaLix
                InstallerUtils.QuitBrilalixHard();

                if (InstallerUtils.BackUpRegistryExists(Strings.RegBasePath))
                {
                    //Even though we backup up the reg we saw some scenario where values got set incorrectly
                    //hence delete the registry operation is called
                    //to avoid null values
                    InstallerUtils.DeleteBrilalixRegistry(false);
                }

                if (InstallerUtils.RestoreRegistry(Strings.RegBasePath))
                {
                    //call this function before moving folder
                    //in case of backup every files is copied so that we cant find the
                    //permissions if previous registry installation and permissions
                    if (installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess)
                    {
                        InstallerUtils.GrantAllAccessPermission(Strings.RegBasePath);
                    }
                    else
                    {
                        InstallerUtils.GrantBrilalixRegistrySubKeyFullAccess();
                    }
                }
                else
                {
                    Logger.Error("RestoreRegistry failed");
                    return false;
                }

                bwInstallProduct.ReportProgress((int)InstallerStagePercentages.ROLLBACK_DELETE_FILES_FOLDERS, InstallerStages.ROLLBACK_DELETE_FILES_FOLDERS.ToString());

                if (Directory.Exists(installerProperties.BackupDataDir))
                {
                    if (!InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupDataDir, installerProperties.DataDir))
                    {
                        Logger.Error("move operation failed");
                        //this might be because brilalix open has the handle to some files and folders inside data so it fails moving all the folders inside
                        return false;
                    }
                    else
                    {
                        if (InstallerUtils.SetFolderPermissions(installerProperties.DataDir))
                        {
                            Logger.Info("Operation Successful");
                        }
                    }
                }

                if (Directory.Exists(installerProperties.BackupInstallDir))
                {
                    if (!InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupInstallDir, installerProperties.InstallDir))
                    {
                        Logger.Error("move operation failed");
                        //this might be because brilalix open has the handle to some files and folders inside installDir so it fails moving all the folders inside
                        return false;
                    }
                }

                if (Oem.Instance.IsOemWithGameManagerData && Directory.Exists(installerProperties.BackupGameManagerDir))
                {
                    Logger.Info("rollback with gamemanager getting moved to previous location :{0}", installerProperties.PrevVersionGameManagerDir);
                    if (!InstallerUtils.MoveBackUpFoldersToOrigin(installerProperties.BackupGameManagerDir, installerProperties.PrevVersionGameManagerDir))
                    {
                        Logger.Error("move operation failed");
                        return false;
                    }
                    if (InstallerUtils.RestoreRegistry(Strings.GMOldBasePath))
                    {
                        InstallerUtils.GrantAllAccessPermission(Strings.GMOldBasePath);
                    }
                    else
                    {
                        Logger.Error("RestoreRegistry gamemanager failed");
                        return false;
                    }
                }
    
                if (Oem.Instance.IsNotifyChangesToParentWindow)
                {
                    InstallerUtils.NotifyUpgradeFailedToParentWindow(InstallerUtils.sOemWindowMapper[Oem.Instance.OEM][0], InstallerUtils.sOemWindowMapper[Oem.Instance.OEM][1]);
                }

            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err : {0} ", ex.ToString()));
                return false;
            }
            return true;
        }
        #endregion
    }
}
