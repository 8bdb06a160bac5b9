using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ComponentModel;
using BrilaLix.hyperDroid.InstallerUtils;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.Installer
{
	using InstallerUtils = global::BrilaLix.hyperDroid.InstallerUtils.InstallerUtils;
	class DeployProduct
	{
		private InstallerProperties installerProperties;
		private BackgroundWorker bwInstallProduct;
		private CreateBrilalixRegistry createBrilalixRegistry;
		#region Constructors
		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="bwInstallProduct">A background worker object</param>
		public DeployProduct(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
		{
			this.bwInstallProduct = bwInstallProduct;
			this.installerProperties = installerProperties;
		}
		#endregion
		/// <summary>
		/// Start deployment of BrilaLix Product
		/// </summary>
		public int StartDeployment()
		{
		    if (!installerProperties.IsUpgradeScenario)
		    {
                InstallerUtils.QuitBrilalixHard();
		    }

		    if (Oem.Instance.IsAddMessagingSupport)
                InstallerUtils.AddMessagingSupport();

			// Copy BrilaLix files and folders
            bwInstallProduct.ReportProgress((int)InstallerStagePercentages.COPY_BRILALIX_FILES_FOLDERS, InstallerStages.COPY_BRILALIX_FILES_FOLDERS.ToString());
			if( !CopyBrilalixFilesAndData() )
			{
				return (int)CreateBrilaLixError.COPY_BRILALIX_FILES_OR_DATA_FAILED;
			}

			// Create Registry
			bwInstallProduct.ReportProgress((int)InstallerStagePercentages.CREATE_BRILALIX_REGISTRY, InstallerStages.CREATE_BRILALIX_REGISTRY.ToString());
			InstallerUtils.DeleteRegistrySymlinkIfPresent();
			InstallerUtils.DeleteBrilalixRegistry();
            createBrilalixRegistry = new CreateBrilalixRegistry(installerProperties);
			if( !createBrilalixRegistry.CreateRegistry(installerProperties))
			{
				return (int)CreateBrilaLixError.CREATE_BRILALIX_REGISTRY_FAILED;
			}

			Logger.Info("Creating Symlink for registries");
            if (!CreateSymlink.SymlinkCreator())
            {
                return (int)CreateBrilaLixError.RUN_SYMLINK_CREATOR_FAILED;
            }
            Logger.Info("Successfully Created Symlink");

            try
            {
                createBrilalixRegistry.SetApkHandlerOpenWithRegistry();
            }
            catch (Exception ex)
            {
                Logger.Info("Caught exception when setting apkhandler registry {0}", ex.ToString());
            }

            if (Oem.Instance.IsOemWithGameManagerData)
            {
                createBrilalixRegistry.SetAutorunReg();
            }

            Logger.Info("calling the HD-quitmultiinstance process to stop other instances if running");
            QuitOtherBrilalixInstance(installerProperties.InstallDir);

		    //Done with registry and symlink creation, Now create and start brilalix services
			bwInstallProduct.ReportProgress((int)InstallerStagePercentages.CREATE_BRILALIX_SERVICES, InstallerStages.CREATE_BRILALIX_SERVICES.ToString());

            int err = SetupHDPlusDriverFiles();
            if (err != 0)
            {
                Logger.Info("SetupHDPlusDriverFiles failed, returning with error code {0}", err);
                return err;
            }

		    BrilalixServices bsServices = new BrilalixServices(installerProperties);
            int ret = bsServices.InstallServices();
            if (ret != 0)
            {
                // Failed to install a service, stop the installation.
                Logger.Info("Install Service method failed, returning with error code {0}", ret);
                return ret;
            }

            //next stage is restoring back up data
            //if upgrade, restore both
            //if not upgrade and oem has enabled restoring saved android data, then restore data from the temp folder if present
            //if not the operations pertaining to data restore after installation will be skipped
			bwInstallProduct.ReportProgress((int)InstallerStagePercentages.RESTORE_BRILALIX_BACKUP, InstallerStages.RESTORE_BRILALIX_BACKUP.ToString());
			BSData bsData = new BSData();

            if (installerProperties.IsUpgradeScenario)
            {
                Logger.Info("Restoring data in upgrade process");

                //The android data must be restored if the scenario is upgrade. otherwise its a failure scenario.so roll back
                if (bsData.RestoreAndroidUserDataDuringUpgrade(installerProperties))
                {
                    Logger.Info("restore of android user data is successful, now start restoring gadget user data");
                    //send parameters DataDir and BackupDataDir instead of only DataDir in upgrade scenario because we
                    //might end up choosing settings.xml either from the backup data folder or from the
                    //data folder
                    bsData.RestoreGadgetUserDataDuringUpgrade(installerProperties.BackupDataDir, installerProperties.DataDir);
                    //Restore the old logs so that support logs still hold the previously captured data
                    bsData.RestoreOldLogsDuringUpgrade(installerProperties.BackupDataDir, installerProperties.DataDir, installerProperties);
                    if (Oem.Instance.IsOemWithGameManagerData)
                    {
                        if ( !String.IsNullOrEmpty(installerProperties.BackupGameManagerDir))
                        {
                            Logger.Info("Restoring gamemanagerData from {0} to {1}", installerProperties.BackupGameManagerDir, installerProperties.GameManagerDir);
                            bsData.RestoreGameManagerDataDuringUpgrade(installerProperties.BackupGameManagerDir, installerProperties.GameManagerDir);
                        }
                        else
                        {
                            string gmBackupLoc = Path.Combine(installerProperties.BackupDataDir, Strings.BrilalixGameManagerFolderName);
                            if (Directory.Exists(gmBackupLoc))
                            {
                                Logger.Info("Restoring gamemanagerData from {0} to {1}", gmBackupLoc, installerProperties.GameManagerDir);
                                bsData.RestoreGameManagerDataDuringUpgrade(gmBackupLoc, installerProperties.GameManagerDir);
                            }
                        }
                    }
                }
                else
                {
                    //if we cannot restore android data fail the upgrade
                    if (Oem.Instance.IsRestoreDataFailureUpgradeFailure)
                    {
                        Logger.Error("Restoring android data failed, rolling back");
                        return (int)CreateBrilaLixError.RESTORE_BRILALIX_ANDROID_BACKUP_FAILED;
                    }
                    else
                    {
                        Logger.Info("Igoring restorebackup data error");
                    }
                }
            }
            else
            {
                //not an upgrade just try to restore the backedup data if present in the temp folder
                //this fn will check whether the backedup data is present
                //one scenario is if backing up user data fails it will get backed up in the temp folder and will be restored after fresh install
                //another scenario is if user does a fresh uninstall and install we will restore the user data so that he doesnt start again from fresh
                
                if (Oem.Instance.IsRestoreAndSaveAndroidData)
                {
                    Logger.Info("Trying to restore BS data from temp backup");
                    //Always restore the Android user data, this should have no effect on a fresh install if data was not saved previously.
                    if (bsData.RestoreAndroidUserData(installerProperties))
                    {
                        //restore gadget user data also for the fresh install
                        bsData.RestoreGadgetUserData(installerProperties.DataDir);
                    }
                    else
                    {
                        /*
                         * When data back up fails we still continue with the fresh install,
                         * but if restore after the fresh installation fails install should fail
                         */
                        if (Oem.Instance.IsRestoreDataFailureUpgradeFailure)
                        {
                            Logger.Error("Restoring android data failed, rolling back");
                            return (int)CreateBrilaLixError.RESTORE_BRILALIX_ANDROID_BACKUP_FAILED;
                        }
                    }
                }
                else
                {
                    Logger.Info("Not an upgrade and no need to check for back up data in temp");
                }
            }

			//Create shortcuts
			bwInstallProduct.ReportProgress((int)InstallerStagePercentages.CREATE_SHORTCUTS, InstallerStages.CREATE_SHORTCUTS.ToString());
			 CreateBrilalixResources bsResources = new CreateBrilalixResources();
             bsResources.CreateResources(installerProperties.InstallDir, installerProperties.DataDir);
			 
             Logger.Info("Registering ports");
			 //Register the ports so that the firewall
			//is set for these ports
            if (!Utils.ReserveHTTPPorts())
            {
                // failed to Register HTTP Ports.
                return (int)CreateBrilaLixError.RESERVE_HTTP_PORTS_FAILED;
            }
            Logger.Info("Successfully registered ports");

            string all_user_profile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string setupDir = Path.Combine(all_user_profile, "BrilaLixSetup");
            Logger.Info("the path of setupDir is {0}", setupDir);
            if (!Directory.Exists(setupDir))
            {
                Logger.Info("Setup directory does not exists creating it");
                Directory.CreateDirectory(setupDir);
            }
            if (Oem.Instance.IsRunDirectoryPermissionOnBrilaLixFolder)
            {
                Logger.Info("Setting directory permission for: {0}", setupDir);
                InstallerUtils.ModifyDirectoryPermissionsForEveryone(setupDir);
                Logger.Info("Setting directory permission for: {0}", installerProperties.DataDir);
                InstallerUtils.ModifyDirectoryPermissionsForEveryone(installerProperties.DataDir);

                //Set the directory permissions for all users
                Logger.Info("Setting AllUsers directory permission for: {0}", installerProperties.InstallDir);
                InstallerUtils.ModifyDirectoryPermissionsForAllUsers(installerProperties.InstallDir);
            }
            else
            {
                Logger.Info("not running Directory permission");
            }

            //Register Install detials in control panel registry	
            if (Oem.Instance.IsCreateControlPanelUninstallEntry)
            {
                Logger.Info("Deleting control panel registry just in case it still exists");
                //delete the control panel registry in case we
                //reached here without calling winmanager. so the
                //earlier value should be deleted
                InstallerUtils.DeleteControlPanelRegistry();
                InstallerUtils.DeleteMSIEntryInRegistryIfExists();
                if (!InstallerUtils.CreateControlPanelRegistry())
                {
                    return (int)CreateBrilaLixError.CREATE_CONTROL_PANEL_REGISTRY_FAILED;
                }
            }
            else
            {
                Logger.Info("Not creating ControlPanel Registry");
            }

            //remove the backup folders
            if (installerProperties.IsUpgradeScenario)
            {
                Logger.Info("deleting backup directories");
                InstallerUtils.DeleteBackUpPostUpgrade(installerProperties.BackupInstallDir, installerProperties.BackupDataDir, installerProperties.BackupGameManagerDir);
            }
            Logger.Info("returning succss exit code");
            return 0;
		}


        void QuitOtherBrilalixInstance(string path)
        {
            try
            {
                Logger.Info("QuitQtherBrilalixInstance Start");
                Logger.Info("exe is copied to path {0}", path);
                string filename = Path.Combine(path, "HD-QuitMultiInstance.exe");
                var process = new Process();
                process.StartInfo.FileName = filename;
                process.Start();
                process.WaitForExit();
                process.Close();
                Logger.Info("QuitQtherBrilalixInstance end");
            }
            catch(Exception ex)
            {
                Logger.Error("Got exception when running quitmultiinstance exe err:{0}", ex.ToString());
            }
        }

        void CreateUserFilesFolder(string folder)
        {
            string userfiles = Path.Combine(folder, "UserFiles");
            if (!Directory.Exists(userfiles))
            {
                Directory.CreateDirectory(userfiles);
            }
        }

        int SetupHDPlusDriverFiles()
        {
            string path = "";
            if (Utils.IsOs64Bit())
            {
                Logger.Info("64 bit system");
                path = Path.Combine(installerProperties.InstallDir, "amd64");
            }
            else
            {
                Logger.Info("32 bit system");
                path = Path.Combine(installerProperties.InstallDir, "x86");
            }

            DirectoryInfo dir = new DirectoryInfo(path);

            foreach (FileInfo file in dir.GetFiles())
            {
                Logger.Info(file.FullName + "{0}", DateTime.Now);
                try
                {
                    file.MoveTo(Path.Combine(installerProperties.InstallDir, file.Name));
                }
                catch (Exception)
                {
                    Logger.Info("Error in move: Copying instead..");
                    try
                    {
                        file.CopyTo(Path.Combine(installerProperties.InstallDir, file.Name), true);                        
                    }
                    catch (Exception e)
                    {
                        Logger.Info("Exception in file copy: ", e.ToString());
                        return (int)InstallerProperties.InstallFailureCodes.COPY_HDPLUS_DRIVER_FILES_TO_INSTALL_DIR_FAILED;
                    }
                }
            }

            try
            {
                Directory.Delete(Path.Combine(installerProperties.InstallDir, "x86"), true);
                Directory.Delete(Path.Combine(installerProperties.InstallDir, "amd64"), true);
            }
            catch (Exception)
            {
                Logger.Info("Error in delete: Ignoring");
            }
            return 0;
        }

		/// <summary>
		/// Copy BrilaLix Files and Folders
		/// </summary>
		/// <returns>Returns the status: [true = successful, false = unsuccessful]</returns>
		private bool CopyBrilalixFilesAndData()
		{
            try
            {
                Logger.Info("Assigning BrilaLix Environment");
                string executionLocation = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory);
                string filesPath = Path.Combine(executionLocation, "ProgramFiles");
                string dataPath = Path.Combine(executionLocation, "ProgramData");
                Logger.Info("the value of filespath is -->{0} and dataPath is -->{1}", filesPath, dataPath);
                
                if (Oem.Instance.IsLookForPartnerFile)
                {
                    string fileName = "TGP.txt";
                    if (File.Exists(fileName))
                    {
                        Logger.Info("TGP file Content: {0}", File.ReadAllText(fileName));
                    }
                    else
                    {
                        Logger.Info("Could not find the file: {0}\\{1}", Directory.GetCurrentDirectory(), fileName);
                    }
                }

                if (!Directory.Exists(filesPath) || !Directory.Exists(dataPath))
                {
                    Logger.Error("ProgramFiles or ProgramData folder does not exist in along with installer");
                    //Program Files or Program Data folder doesnt exist. return failure.
                    return false;
                }
                if(!CopyBrilalixFolder(filesPath, installerProperties.InstallDir))
                {
                    return false;
                }

                if(!CopyBrilalixFolder(dataPath, installerProperties.DataDir))
                {
                    return false;
                }
                
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", e.ToString()));
            }
            return false;
		}

        /// <summary>
        /// Moves the source folder to the destination folder when both share a root, otherwise copies it
        /// </summary>
        /// <param name="srcDir"></param>
        /// <param name="dstDir"></param>
        /// <returns></returns>
        public bool CopyBrilalixFolder(string srcDir, string dstDir)
        {
            string srcDirName = srcDir.TrimEnd('\\');
            if (String.Compare(srcDirName, dstDir.TrimEnd('\\')) != 0)
            {
                Logger.Info("the srcDir {0} and dstDir {1} have different path", srcDir, dstDir);
                if (String.Compare(Directory.GetDirectoryRoot(srcDir), Directory.GetDirectoryRoot(dstDir), true) == 0)
                {
                    //move the folder to the inst folder
                    Logger.Info("Moving srcDir {0} to dstDir {1}", srcDir, dstDir);
                    return InstallerUtils.MoveDirectory(srcDir, dstDir);
                }
                else
                {
                    Logger.Info("The srcDir {0} and dstDir {1} have separate root Dirs copying instead of moving", srcDir, dstDir);
                    Utils.CopyRecursive(srcDir, dstDir);
                }
            }
            else
            {
                Logger.Info("the srcDir {0} and dstDir {1} are exactly same path not doing anything", srcDir, dstDir);
            }

            return true;
        }
	}
}
