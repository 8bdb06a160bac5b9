/*
 * Backs up and restores emulator user data around an install or upgrade: Android disk images in
 * three formats (flat .fs files, .sparsefs folders, .vdi files), the Gadget and related UserData
 * folders, old logs, game manager data, and the CA/P codes. The host-part methods copy data into
 * the TEMP folder under "BST_"/"_backup" style names, and the matching restore methods rebuild
 * those same names to find it, so both sides must keep their naming in step. The upgrade-part
 * methods instead read from a separate backup data directory and copy or move into the new data
 * directory. CopyDir is the shared one-level folder copier that both the backup and restore paths
 * use, and its true/false result feeds the caller's failure handling.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Locale;

namespace BrilaLix.hyperDroid.InstallerUtils
{
   class BSData
   {
       #region Backup Data on Update - Host Part
        /// <summary>
        /// Moves the whole previous folder aside to dstFolder. The result is the result of
        /// InstallerUtils.MoveDirectory, except when there is nothing to move.
        /// </summary>
        internal bool BackUpPreviousFoldersDuringUpgrade(string srcFolder, string dstFolder)
        {
            Logger.Info("BackUpPreviousFoldersDuringUpgrade start for srcFolder {0} and dstFolder {1}",
                                                srcFolder,dstFolder);
            // When there is no previous folder there is nothing to back up, and that counts as
            // success, so the caller goes on.
            if (!Directory.Exists(srcFolder))
            {
                Logger.Info("The source folder {0} does not exists, not backing up data, ignoring",
                            srcFolder);
                return true;
            }
            // Any leftover destination from an earlier run is removed first, so the move goes into
            // an empty path and not into old data.
            if (Directory.Exists(dstFolder))
            {
                Logger.Info("The destination directory already exists, deleting it first");
                InstallerUtils.DeleteDirectory(dstFolder);
            }

            return InstallerUtils.MoveDirectory(srcFolder, dstFolder);            
        }

        //This function moves the android user data to the fixed folder
        public bool PreserveAndroidUserData(string dataDir)
        {
            // Checks the three storage formats in a fixed priority (flat .fs files, then .sparsefs
            // folders, then .vdi files), and only the first format found is backed up into TEMP.
            // The result is true when nothing was found or the backup worked. It is false only
            // when a backup step failed and the user chose No in the dialog.
            Logger.Info("PreserveAndroidUserData Start");
            string vmDir = Path.Combine(dataDir, "Android");
            // The TEMP environment variable is used here and in RestoreAndroidUserData, while the
            // gadget methods use Path.GetTempPath. Both sides of the Android backup must resolve
            // to the same folder.
            string tempPath = Environment.GetEnvironmentVariable("TEMP");
            string dataSparseFile = Path.Combine(vmDir, "Data.fs");
            string sdCardSparseFile = Path.Combine(vmDir, "SDCard.fs");
            string dataSparseLargeFile = Path.Combine(vmDir, "Data.sparsefs");
            string sdCardSparseLargeFile = Path.Combine(vmDir, "SDCard.sparsefs");
            string dataVdiLargeFile = Path.Combine(vmDir, "Data.vdi");
            string sdCardVdiLargeFile = Path.Combine(vmDir, "SDCard.vdi");

            // Either file of a pair is enough to select a branch. With only one file present, the
            // later steps fail on the missing one and end in the failure dialog.
            bool isDataStoredInSparseFile = File.Exists(dataSparseFile) || File.Exists(sdCardSparseFile);
            // The .sparsefs format is a folder on disk, which is why this check uses
            // Directory.Exists and not File.Exists.
            bool isDataStoredInSparseLargeFile = Directory.Exists(dataSparseLargeFile) || Directory.Exists(sdCardSparseLargeFile);
            bool isDataStoredInVdiLargeFile = File.Exists(dataVdiLargeFile) || File.Exists(sdCardVdiLargeFile);
            // The .sparsefs backups are folders, so the file scan in RestoreGadgetUserData does
            // not list them. The .vdi backup names do not start with "BST_", so that scan skips
            // them as well.
            const string dataSparseBackupFile = "BST_Data.sparsefs_backup";
            const string sdCardSparseBackupFile = "BST_SDCard.sparsefs_backup";
            const string dataVdiBackupFile = "Data.vdi_backup";
            const string sdCardVdiBackupFile = "SDCard.vdi_backup";

            string dataSparseTempPath = Path.Combine(tempPath, dataSparseBackupFile);
            string sdCardSparseTempPath = Path.Combine(tempPath, sdCardSparseBackupFile);
            string dataVdiTempPath = Path.Combine(tempPath, dataVdiBackupFile);
            string sdCardVdiTempPath = Path.Combine(tempPath, sdCardVdiBackupFile);

            // This runs before the format checks, so the previous generate-id value is carried
            // forward even when no Android data exists.
            InstallerUtils.SetGenerateIdValue(InstallerUtils.GetPreviousGenerateIdValue());

            if (isDataStoredInSparseFile)
            {
                // Data is stored in sparsefile format..Convert them into sparsefs.backup
                string dataSparseLargeFileTemp = Path.Combine(tempPath, "Data.sparsefs");
                string sdCardSparseLargeFileTemp = Path.Combine(tempPath, "SDCard.sparsefs");
                // Both calls go through ConvertFlatToSparse, which swallows tool errors. If no
                // sparse output was produced, the backup failed and the user is asked.
                ConvertFlatToSparse(dataSparseFile, dataSparseLargeFileTemp);
                ConvertFlatToSparse(sdCardSparseFile, sdCardSparseLargeFileTemp);
                // Both converted outputs must exist. A missing folder is the only sign of a tool
                // failure, because ConvertFlatToSparse logs and swallows errors.
                if (!Directory.Exists(dataSparseLargeFileTemp) || !Directory.Exists(sdCardSparseLargeFileTemp))
                {
                    return PreserveAndroidUserDataFailed();
                }

                // Directory.Move throws when the destination already exists, so a stale backup
                // from an earlier run has to be deleted first.
                if (Directory.Exists(dataSparseTempPath))
                {
                    Logger.Info("Deleting stale folder: " + dataSparseTempPath);
                    Directory.Delete(dataSparseTempPath, true);
                }
                Directory.Move(dataSparseLargeFileTemp, dataSparseTempPath);
                if (Directory.Exists(sdCardSparseTempPath))
                {
                    Logger.Info("Deleting stale folder: " + sdCardSparseTempPath);
                    Directory.Delete(sdCardSparseTempPath, true);
                }
                Directory.Move(sdCardSparseLargeFileTemp, sdCardSparseTempPath);
            }
            else if (isDataStoredInSparseLargeFile)
            {
                // CopyDir copies top-level files and the files of each immediate subfolder. It
                // returns true when the source folder is missing, so a lone SDCard.sparsefs still
                // passes this step. SDCard is copied only when Data succeeded.
                bool returnvalue = CopyDir(dataSparseLargeFile, dataSparseTempPath, false);
                if (returnvalue)
                    returnvalue = CopyDir(sdCardSparseLargeFile, sdCardSparseTempPath, false);

                if (!returnvalue)
                {
                    // The user's answer is taken before the cleanup, and the cleanup runs
                    // whichever answer is given. The partial backups are never kept.
                    bool continueWithoutBackup = PreserveAndroidUserDataFailed();
                    try
                    {
                        // Each delete has its own try, so a missing Data backup folder does not
                        // stop the SDCard folder from being removed.
                        Directory.Delete(dataSparseTempPath, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                    }
                    try
                    {
                        Directory.Delete(sdCardSparseTempPath, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                    }
                    return continueWithoutBackup;
                }
            }
            else if (isDataStoredInVdiLargeFile)
            {
                try
                {
                    // With overwrite set to true, stale backups are simply replaced. A missing
                    // source file throws here and goes to the failure dialog, as does a full disk.
                    File.Copy(dataVdiLargeFile, dataVdiTempPath, true);
                    File.Copy(sdCardVdiLargeFile, sdCardVdiTempPath, true);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                    bool continueWithoutBackup = PreserveAndroidUserDataFailed();
                    try
                    {
                        // Both deletes share one try, so an exception on the first skips the
                        // second and is only logged.
                        File.Delete(dataVdiTempPath);
                        File.Delete(sdCardVdiTempPath);
                    }
                    catch (Exception e1)
                    {
                        Logger.Error(e1.Message);
                    }
                    return continueWithoutBackup;
                }
            }
            // This is reached when no format was found, or when the chosen branch finished without
            // error.
            return true;
        }
        /// <summary>
        /// Reads the three values through out parameters and passes each one, unchecked, to its
        /// matching Common.Utils backup call. Null values are passed on as they are.
        /// </summary>
        internal void BackUpCaCodePCodeNCaSelector()
        {
            Logger.Info("BackUpCaCodePCodeCaSelector Start");
            string caCode = null;
            string pCode = null;
            string caSelector = null;
            InstallerUtils.GetCaAndPCodesNCaSelector(out caCode, out pCode, out caSelector);
            Common.Utils.BackUpCaCode(caCode);
            Common.Utils.BackUpPCode(pCode);
            Common.Utils.BackUpCaSelector(caSelector);
            Logger.Info("BackUpCaCodePCodeCaSelector End");
        }
        /// <summary>
        /// Shows a Yes/No error box with No as the default button, so pressing Enter aborts. Yes
        /// returns true, which means go on without a backup. Every other result returns false,
        /// which the callers pass back as their own result.
        /// </summary>
        internal bool PreserveAndroidUserDataFailed()
        {
            Logger.Info("PreserveAndroidUserDataFailed Start");
            DialogResult result = MessageBox.Show(Locale.Strings.AndroidDataBackUpFailed, "Confirmation?",
                                                     MessageBoxButtons.YesNo,
                                                     MessageBoxIcon.Error,
                                                     MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {
                Logger.Info("User chose to continue uninstall. We will delete incomplete backup");
                Logger.Info("PreserveAndroidUserDataFailed End");
                return true;
            }
            else
            {
                Logger.Info("User chose to abort uninstall");
                Logger.Info("PreserveAndroidUserDataFailed End");
                return false;
            }
        }       

        //This function moves the gagdget user data to the fixed folder
        public void PreserveGadgerUserData(string dataDir)
        {
            // Copies every top-level file of UserData\Gadget into TEMP, then copies four sibling
            // folders with CopyDir. When the Gadget folder is missing, the method returns before
            // the four folders are copied too. Copy failures are only logged, because the method
            // returns nothing.
            Logger.Info("PreserveGadgetUserData Start");
            string gagdgetDataDirPath = Path.Combine(dataDir, "UserData");
            string inputMapperPath = Path.Combine(gagdgetDataDirPath, "InputMapper");
            string gadgetPathWithProfile = Path.Combine(gagdgetDataDirPath, "Gadget");
            string appsyncPath = Path.Combine(gagdgetDataDirPath, "appSync");
            string libraryPath = Path.Combine(gagdgetDataDirPath, "Library");
            string sharedFolderPath = Path.Combine(gagdgetDataDirPath, "SharedFolder");

            string tempPath = Path.GetTempPath();
            // RestoreGadgetUserData rebuilds these four paths with the same "\\BST_" + GetDir(...)
            // + "_backup" expression, so any change here must be made there too.
            string appsyncBackupPath = tempPath + "\\BST_" + InstallerUtils.GetDir(appsyncPath) + "_backup";
            string libraryBackupPath = tempPath + "\\BST_" + InstallerUtils.GetDir(libraryPath) + "_backup";
            string sharedFolderBackupPath = tempPath + "\\BST_" + InstallerUtils.GetDir(sharedFolderPath) + "_backup";
            string inputMapperBackupPath = tempPath + "\\BST_" + InstallerUtils.GetDir(inputMapperPath) + "_backup";

            if (!Directory.Exists(gadgetPathWithProfile))
            {
                Logger.Info("Directory does not exist: " + gadgetPathWithProfile);
                return;
            }

            string[] filesInProfilePath = Directory.GetFiles(gadgetPathWithProfile);
            
            foreach(string currFilePath in filesInProfilePath)
            {
                // For example, Gadget\apps.json becomes TEMP\BST_apps.json_backup, which is the
                // exact name RestoreGadgetUserData looks for before it restores anything.
                string currBackupFile = tempPath + "\\BST_" + Path.GetFileName(currFilePath) + "_backup";
                // File.Copy below does not overwrite, so a backup left over from an earlier run is
                // deleted first. Without this, the copy would throw and the old file would stay.
                if (File.Exists(currBackupFile))
                {
                    Logger.Info("Deleting stale gadget file " + currBackupFile);
                    File.Delete(currBackupFile);
                }

                Logger.Info("Copy: " + currFilePath + " -> " + currBackupFile);
                try
                {
                    File.Copy(currFilePath, currBackupFile);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception when copying. Ignoring.");
                    Logger.Error(e.Message);
                }
            }

            // The return values are ignored and the sources are kept (deleteAfterCopy is false). A
            // failed folder backup therefore does not stop the update.
            CopyDir(appsyncPath, appsyncBackupPath, false);
            CopyDir(libraryPath, libraryBackupPath, false);
            CopyDir(sharedFolderPath, sharedFolderBackupPath, false);
            CopyDir(inputMapperPath, inputMapperBackupPath, false);
        }

        /// <summary>
        /// Runs HD-BlockDeviceTool.exe from the application's base directory with the
        /// "flat-to-sparse" verb. Success is not returned. The caller instead checks whether
        /// pathToSparse exists afterward.
        /// </summary>
        private void ConvertFlatToSparse(string pathToFlat, string pathToSparse)
        {
            Logger.Info("ConvertFlatToSparse start");
            Logger.Info("Convert: " + pathToFlat + " -> " + pathToSparse);
            // Removing old output first matters because the caller treats the output folder's
            // existence as success. A stale folder would otherwise pass as a fresh conversion.
            if (Directory.Exists(pathToSparse))
            {
                Logger.Info("Deleting stale folder: " + pathToSparse);
                Directory.Delete(pathToSparse, true);
            }
            string curDir = AppDomain.CurrentDomain.BaseDirectory;
            string blockDeviceToolPath = Path.Combine(curDir, "HD-BlockDeviceTool.exe");
            // Both paths are wrapped in quotes, so paths with spaces (such as a TEMP under a user
            // profile) reach the tool as single arguments.
            string args = string.Format("flat-to-sparse \"{0}\" \"{1}\"", pathToFlat, pathToSparse);
            try
            {
                InstallerUtils.RunCmd(blockDeviceToolPath, args);
            }
            catch(Exception ex)
            {
                Logger.Error("Caught exception in converting flat to sparse err : {0}", ex.ToString() );   
            }
            Logger.Info("ConvertFlatToSparse end");

        }
        #endregion Backup Data on Update - Host Part

        #region Restore Data on Update - Host Part
        /// <summary>
        /// Restores the Gadget files from TEMP first, then the four folders that
        /// PreserveGadgerUserData backed up. It returns false, without restoring the folders, when
        /// BST_apps.json_backup is missing or the file step throws.
        /// </summary>
        internal bool RestoreGadgetUserData(string dataDir)
        {
            Logger.Info("RestoreGadgetUserData start.");
            string tempPath = Path.GetTempPath();
            string gadgetDataDirPath = Path.Combine(dataDir, "UserData");
            try
            {
                string gadgetPath = Path.Combine(gadgetDataDirPath, "Gadget\\");
                // This is the backup name that PreserveGadgerUserData produces for apps.json. Its
                // absence is taken to mean no gadget backup exists.
                string gadgetBackupPath = tempPath + "\\BST_apps.json_backup";
                string srcPath = gadgetPath + "apps.json";

                if (!File.Exists(gadgetBackupPath))
                {
                    Logger.Info("File does not exist: " + gadgetBackupPath);
                    return false;
                }

                // If the current installation contains
                // a newer version of apps.json file, we will merge it
                if (File.Exists(srcPath))
                {
                    Logger.Info("Merging shipped apps.json file with backup");
                    // After the merge the backup is deleted, so the loop below cannot overwrite
                    // the merged file. When no apps.json ships, the backup stays and the loop
                    // moves it in as apps.json.
                    JsonUtils.MergeJson(srcPath, gadgetBackupPath);
                    File.Delete(gadgetBackupPath);
                }

                //Restore the files in the gadget directory
                string[] backupFiles = Directory.GetFiles(tempPath);
                const string bakPrefix = "BST_";
                const string bakSuffix = "_backup";
                foreach (string backupFile in backupFiles)
                {
                    gadgetBackupPath = backupFile;
                    string bakFilename = Path.GetFileName(backupFile);
                    if (!bakFilename.StartsWith(bakPrefix) || !bakFilename.EndsWith(bakSuffix))
                        continue;
                    // Restore with the original name
                    string filename = bakFilename.Substring(bakPrefix.Length, bakFilename.Length - (bakPrefix.Length + bakSuffix.Length));
                    srcPath = gadgetPath + filename;
                    // A file shipped with the new install wins, and the backed-up copy is
                    // discarded.
                    if (File.Exists(srcPath))
                    {
                        Logger.Info("Icon file shipped. Deleting backed up gadget file " + gadgetBackupPath);
                        File.Delete(gadgetBackupPath);
                        continue;
                    }
                    Logger.Info("Move: " + gadgetBackupPath + " -> " + srcPath);
                    // If this move throws, the catch returns false. The remaining backups stay in
                    // TEMP and the folder restore below is skipped.
                    File.Move(gadgetBackupPath, srcPath);
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex.ToString());
                return false;
            }


            //Restore the gadget cookies/prefs/library
            const string srcAppSync = "appSync";
            const string srcLibrary = "Library";
            const string srcSharedFolder = "SharedFolder";
            const string srcInputMapper = "InputMapper";

            string srcAppSyncPath = Path.Combine(gadgetDataDirPath, srcAppSync);
            string backupAppSyncPath = tempPath + "\\BST_" + InstallerUtils.GetDir(srcAppSyncPath) + "_backup";
            // With deleteAfterCopy set to true, CopyDir first deletes the installed folder, then
            // copies the backup in, and removes the backup only if every file copied. A missing
            // backup folder leaves the installed folder untouched.
            CopyDir(backupAppSyncPath, srcAppSyncPath, true);

            string srcLibraryPath = Path.Combine(gadgetDataDirPath, srcLibrary);
            string backupLibraryPath = tempPath + "\\BST_" + InstallerUtils.GetDir(srcLibraryPath) + "_backup";
            CopyDir(backupLibraryPath, srcLibraryPath, true);

            string srcSharedFolderPath = Path.Combine(gadgetDataDirPath, srcSharedFolder);
            string backupSharedFolderPath = tempPath + "\\BST_" + InstallerUtils.GetDir(srcSharedFolderPath) + "_backup";
            CopyDir(backupSharedFolderPath, srcSharedFolderPath, true);

            string srcInputMapperPath = Path.Combine(gadgetDataDirPath, srcInputMapper);
            string backupInputMapperPath = tempPath + "\\BST_" + InstallerUtils.GetDir(srcInputMapperPath) + "_backup";
            CopyDir(backupInputMapperPath, srcInputMapperPath, true);
            Logger.Info("RestoreGadgetUserData end.");
            return true;
        }

        /// <summary>
        /// Restores the Android Data and SDCard images from TEMP backups into DataDir\Android. A
        /// .vdi backup pair is moved into place. Otherwise a .sparsefs backup pair is converted
        /// into .vdi files. Success is returned only after the backups are deleted.
        /// </summary>
        internal bool RestoreAndroidUserData(InstallerProperties installerProperties)
        {
            Logger.Info("RestoreAndroidUserData called.");
            // This must resolve to the same folder PreserveAndroidUserData wrote to. The backup
            // names here come from Common.Strings constants, not from the literals used there.
            string tempPath = Environment.GetEnvironmentVariable("TEMP");
            try
            {
                const string dataSparseLargeFile = "Data.sparsefs";
                const string sdCardSparseLargeFile = "SDCard.sparsefs";
                const string dataVdiLargeFile = "Data.vdi";
                const string sdCardVdiLargeFile = "SDCard.vdi";

                bool isFlatSparseFormat = false;
                bool restoreSuccess = true;
                string vmDir = Path.Combine(installerProperties.DataDir, "Android");

                string dataSparseFilePath = Path.Combine(vmDir, dataSparseLargeFile);
                string sdCardSparseFilePath = Path.Combine(vmDir, sdCardSparseLargeFile);
                string dataVdiLargeFilePath = Path.Combine(vmDir, dataVdiLargeFile);
                string sdCardVdiLargeFilePath = Path.Combine(vmDir, sdCardVdiLargeFile);
                string dataSparseTempPath = Path.Combine(tempPath, Common.Strings.TmpSparseDataBackUpName);
                string sdCardSparseTempPath = Path.Combine(tempPath, Common.Strings.TmpSparseSDCardBackUpName);
                string dataVdiTempPath = Path.Combine(tempPath, Common.Strings.TmpVdiData);
                string sdCardVdiTempPath = Path.Combine(tempPath, Common.Strings.TmpVdiSDCard);
                string blockDevicePath;

                // Restoring needs a complete pair of one format. When neither the sparse pair nor
                // the .vdi pair is complete, there is nothing to restore, and that counts as
                // success.
                if (!Directory.Exists(dataSparseTempPath) || !Directory.Exists(sdCardSparseTempPath))
                {
                    if (!File.Exists(dataVdiTempPath) || !File.Exists(sdCardVdiTempPath))
                    {
                        Logger.Info("No data backup");
                        return true;
                    }
                }
                
                // When both pairs exist, the .vdi pair is chosen, and the sparse backups are only
                // deleted later.
                if (File.Exists(dataVdiTempPath) && File.Exists(sdCardVdiTempPath))
                {
                    isFlatSparseFormat = true;
                }
                
                if (!isFlatSparseFormat)
                {
                    // The tool is taken from InstallDir here, while ConvertFlatToSparse uses the
                    // running program's base directory.
                    blockDevicePath = Path.Combine(installerProperties.InstallDir, "HD-BlockDeviceTool.exe");
                    Logger.Info("block device path is {0}", blockDevicePath);

                    // SDCard is converted only when Data succeeded. The combined result is checked
                    // at the restoreSuccess test below.
                    restoreSuccess = Common.Utils.ConvertSparseToVdi(blockDevicePath, dataSparseTempPath,
                        dataVdiLargeFilePath, Common.Strings.DataVdiUUID);
                    if (restoreSuccess)
                        restoreSuccess = Common.Utils.ConvertSparseToVdi(blockDevicePath, sdCardSparseTempPath,
                            sdCardVdiLargeFilePath, Common.Strings.SDCardVdiUUID);
                }
                else if (InstallerUtils.FileMoveThenCopy(dataVdiTempPath, dataVdiLargeFilePath, installerProperties))
                {
                    installerProperties.DataFileRestoreSuccess = true;
                    Logger.Info("Data File moved successfully");
                    if (InstallerUtils.FileMoveThenCopy(sdCardVdiTempPath, sdCardVdiLargeFilePath, installerProperties))
                    {
                        installerProperties.SdCardFileRestoreSuccess = true;
                    }
                    else
                    {
                        Logger.Info("FileMoveThenCopy Failed");
                        return false;
                    }
                }
                else
                {
                    Logger.Info("FileMoveThenCopy failed");
                    return false;
                }

                // restoreSuccess can only become false in the sparse branch, because the .vdi
                // branch returns false directly on failure.
                if (!restoreSuccess)
                {
                    Logger.Error("Failed to convert sparse files into vdi files");
                    return false;
                }

                // Backups of both formats are removed once the restore works. Deletion errors are
                // only logged, and the method still returns true.
                try
                {
                    //Delete the backup
                    if (File.Exists(dataVdiTempPath))
                        File.Delete(dataVdiTempPath);
                    if (File.Exists(sdCardVdiTempPath))
                        File.Delete(sdCardVdiTempPath);
                    if (Directory.Exists(dataSparseTempPath))
                        Directory.Delete(dataSparseTempPath, true);
                    if (Directory.Exists(sdCardSparseTempPath))
                        Directory.Delete(sdCardSparseTempPath, true);
                }
                catch (Exception e)
                {
                    Logger.Error("Error while deleting backup....Err : " + e.ToString());
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex.ToString());
                return false;
            }
            Logger.Info("RestoreAndroiUserData end.");
            return true;
        }
        #endregion Restore Data on Update - Host Part

        #region RestoreData on Update - Guest Part

       /// <summary>
       /// Log names without "_" get the upgrade version added, and names with "_" are kept. For
       /// example, "Agent.log" becomes "Agent_&lt;ver&gt;.log", "Agent.log.1" becomes
       /// "Agent_&lt;ver&gt;.log.1", "x.log" becomes "x.log_&lt;ver&gt;.log" because ".log" is at
       /// index 1, and "readme" becomes "readme_&lt;ver&gt;.log". A missing Logs folder or an
       /// existing target file throws, which stops the loop and returns false.
       /// </summary>
       internal bool RestoreOldLogsDuringUpgrade(string backUpDataDir, string dataDir, InstallerProperties installerProperties)
       {
           Logger.Info("RestoreOldLogsDuringUpgrade start");
           try
           {
               string backUpDataLogDir = Path.Combine(backUpDataDir, "Logs");
               string dataLogDir = Path.Combine(dataDir, "Logs");
               // Directory.GetFiles is not recursive, so subfolders under the backup Logs folder
               // are not moved. The destination Logs folder must already exist, or File.Move
               // throws.
               string[] files = Directory.GetFiles(backUpDataLogDir);
               foreach (string file in files)
               {
                   FileInfo fi = new FileInfo(file);
                   string name = fi.Name;
                   string destFileName;
                   if (!name.Contains("_"))
                   {
                       if (name.IndexOf(".log") > 1)
                       {
                           // For "Agent.log.1", IndexOf(".log") is 5. This gives "Agent" + "_" +
                           // ver + ".log" + Substring(9), and Substring(9) is ".1".
                           destFileName = name.Substring(0, name.IndexOf(".log")) + "_" + installerProperties.UpgradeVer + ".log" + name.Substring(name.IndexOf(".log") + 4);
                       }
                       else
                       {
                           destFileName = name + "_" + installerProperties.UpgradeVer + ".log";
                       }
                   }
                   else
                   {
                       //do not change the filename if it already contains _<Version String>
                       destFileName = name;
                   }

                   string destLogFile = Path.Combine(dataLogDir, destFileName);
                   Logger.Info("Moving log file from {0} to {1}", file, destLogFile);
                   File.Move(file, destLogFile);
               }
           }
           catch (Exception e)
           {
               Logger.Error("Got exception when restoring err:{0}", e.ToString());
               return false;
           }
           Logger.Info("RestoreOldLogsDuringUpgrade end");

           return true;
       }
       
       /// <summary>
       /// Merges apps.json and then copies five folders from the backup data directory into the new
       /// one. It returns false when the backup apps.json is missing, in which case no folder is
       /// copied. It also returns false on any exception, which leaves the folders copied so far in
       /// place.
       /// </summary>
       internal bool RestoreGadgetUserDataDuringUpgrade(string backUpDataDir, string dataDir)
       {
           Logger.Info("RestoreHostUserData start");
           string gadgetBackupDataDirPath = Path.Combine(backUpDataDir, "UserData");
           string gadgetDataDirPath = Path.Combine(dataDir, "UserData");
           try
           {                             
               string srcPath = Path.Combine(gadgetBackupDataDirPath, "Gadget\\apps.json");                
               string destPath = Path.Combine(gadgetDataDirPath, "Gadget\\apps.json");                              
               // If the current installation contains
               // a newer version of apps.json file, we will merge it
               if (!File.Exists(srcPath))
               {
                   Logger.Info("File does not exist: " + srcPath);
                   return false;
               }
               if (File.Exists(destPath))
               {
                   Logger.Info("Merging shipped apps.json file with backup");
                   // The backup apps.json is deleted after the merge, so the Gadget folder copy
                   // below has no old apps.json to carry over the merged one. When no apps.json
                   // ships, the backup's file is copied across with the rest of the Gadget folder.
                   JsonUtils.MergeJson(destPath, srcPath);
                   File.Delete(srcPath);
               }                               
               string appSyncSrcDir = Path.Combine(gadgetBackupDataDirPath, "AppSync");
               string appSyncDestDir = Path.Combine(gadgetDataDirPath, "AppSync");              
               Common.Utils.CopyRecursive(appSyncSrcDir, appSyncDestDir);
                
               string librarySrcDir = Path.Combine(gadgetBackupDataDirPath, "Library");
               string libraryDestDir = Path.Combine(gadgetDataDirPath, "Library");
               Common.Utils.CopyRecursive(librarySrcDir, libraryDestDir);

               string gadgetSrcDir = Path.Combine(gadgetBackupDataDirPath, "Gadget");
               string gadgetDestDir = Path.Combine(gadgetDataDirPath, "Gadget");
               Common.Utils.CopyRecursive(gadgetSrcDir, gadgetDestDir);

               string sharedFolderSrcDir = Path.Combine(gadgetBackupDataDirPath, "SharedFolder");
               string sharedFolderDestDir = Path.Combine(gadgetDataDirPath, "SharedFolder");
               Common.Utils.CopyRecursive(sharedFolderSrcDir, sharedFolderDestDir);

               // Only InputMapper\UserFiles is restored. A Profiles.zip found there in the backup
               // is deleted before the copy, so it is not carried into the new install.
               string inputMapperSrcDir = Path.Combine(gadgetBackupDataDirPath, "InputMapper\\UserFiles");
               string inputMapperBackupprofileZipFile = Path.Combine(inputMapperSrcDir, "Profiles.zip");
               if (File.Exists(inputMapperBackupprofileZipFile))
               {
                   Logger.Info("Profiles Zip Path exists at older location {0}", inputMapperBackupprofileZipFile);
                   File.Delete(inputMapperBackupprofileZipFile);
                   Logger.Info("the older profiles zip path is deleted");
               }

               //Restoring /InputMapper/UserFiles instead of /InputMapper
               string inputMapperDestDir = Path.Combine(gadgetDataDirPath, @"InputMapper\UserFiles");              
               Common.Utils.CopyRecursive(inputMapperSrcDir, inputMapperDestDir);

           }
           catch (Exception e)
           {
               // The failure is logged at Info level, not Error. The caller sees it only through
               // the false result.
               Logger.Info(e.ToString());
               return false;
           }
           return true;
       }
       /// <summary>
       /// The copy failure is logged and ignored, and this method always returns true.
       /// </summary>
       internal bool RestoreGameManagerDataDuringUpgrade(string backupDataDir, string dataDir)
       {
           Logger.Info("RestoreGameManagerData");
           string gameManagerDataDirPath = Path.Combine(backupDataDir, "UserData");
           string gameManagerDataDirDestPath = Path.Combine(dataDir, "UserData");
           string cacheSrcDir = Path.Combine(gameManagerDataDirPath, "Cache");
           string cacheDestDir = Path.Combine(gameManagerDataDirDestPath, "Cache");
           try
           {
               Common.Utils.CopyRecursive(cacheSrcDir, cacheDestDir);
           }
           catch (Exception e)
           {
               Logger.Error("Error when copying {0} to {1}", cacheSrcDir, cacheDestDir);
               Logger.Error(e.ToString());
           }

           // The Home restore runs even when the cache copy failed. It logs and swallows its own
           // errors, so neither step can change the true result.
           string homeDir = Path.Combine(gameManagerDataDirPath, "Home");
           string homeDataDestDir = Path.Combine(gameManagerDataDirDestPath, "Home");
           RestoreGameManagerJsonData(homeDir, homeDataDestDir);
           
           return true;
       }
       /// <summary>
       /// Merges the backed-up installedApps.json (or its ".bak" copy) into the installed one,
       /// copies the backup's png files, and then runs a second merge over dataDir. An exception at
       /// any step skips the steps after it and is only logged.
       /// </summary>
       private void RestoreGameManagerJsonData(string backupDataDir, string dataDir)
       {
           try
           {
               string srcPath = Path.Combine(backupDataDir, "installedApps.json");
               string destPath = Path.Combine(dataDir, "installedApps.json");
               if (!File.Exists(srcPath))
               {
                   srcPath += ".bak";
               }
               // The merge needs both files, so when the new install has no installedApps.json,
               // the backup's content is not restored.
               if (File.Exists(destPath) && File.Exists(srcPath))
               {
                   string backupGmJsonText = File.ReadAllText(srcPath);
                   GmJsonUtils.MergeGameManagerJson(destPath, backupGmJsonText, dataDir);
               }
               string[] backupFiles = Directory.GetFiles(backupDataDir);
               foreach (string backupFile in backupFiles)
               {
                   string backupFilename = Path.GetFileName(backupFile);
                   // The test has no dot, so any name that ends in "png" is copied, overwriting a
                   // file of the same name in dataDir.
                   if (!backupFilename.EndsWith("png"))
                   {
                       continue;
                   }
                   string backupFilePathDest =  Path.Combine(dataDir, backupFilename);
                   Logger.Info("Copying {0} to {1}", backupFile, backupFilePathDest);
                   File.Copy(backupFile, backupFilePathDest, true);
               }

               // This runs only when everything before it succeeded. A missing backupDataDir makes
               // GetFiles throw first, so this merge is skipped.
               GmJsonUtils.MergeGameManagerAndAppPlayerJson(dataDir);
           }
           catch (Exception e)
           {
               Logger.Error("Got error when restoring gamemanager json data ex :{0}", e.ToString());
           }
       }

       /// <summary>
       /// Restores Android images from the backup data directory into the new one. First the
       /// Data/SDCard pair is restored (a .vdi pair is preferred, otherwise a .sparsefs pair is
       /// converted). Then Root/Prebundled is restored, but only when the new folder has neither
       /// image. The result is false when a conversion fails, when a copy throws, or when
       /// Root/Prebundled cannot be supplied.
       /// </summary>
       internal bool RestoreAndroidUserDataDuringUpgrade(InstallerProperties installerProperties)
       {
           Logger.Info("RestoreAndroidUserData");
           string vmDir = Path.Combine(installerProperties.BackupDataDir, "Android");
           string newVmDir = Path.Combine(installerProperties.DataDir, "Android");
           Logger.Info("the vmdir is {0} and newvmDir is {1}", vmDir, newVmDir);
           try
           {
               string dataFileNewFormat = Path.Combine(newVmDir, "Data.vdi");
               string sdCardFileNewFormat = Path.Combine(newVmDir, "SDCard.vdi");
               string rootFileNewFormat = Path.Combine(newVmDir, "Root.vdi");
               string prebundledFileNewFormat = Path.Combine(newVmDir, "Prebundled.vdi");

               string dataLargeFileOldFormat = Path.Combine(vmDir, "Data.sparsefs");
               string sdCardLargeFileOldFormat = Path.Combine(vmDir, "SDCard.sparsefs");
               string dataVdiFileOldFormat = Path.Combine(vmDir, "Data.vdi");
               string sdCardVdiFileOldFormat = Path.Combine(vmDir, "SDCard.vdi");
               string rootLargeFileOldFormat = Path.Combine(vmDir, "Root.fs");
               string prebundledLargeFileOldFormat = Path.Combine(vmDir, "Prebundled.fs");
               string rootVdiFileOldFormat = Path.Combine(vmDir, "Root.vdi");
               string prebundledVdiFileOldFormat = Path.Combine(vmDir, "Prebundled.vdi");

               bool backupContainsDataVdi = File.Exists(dataVdiFileOldFormat) && File.Exists(sdCardVdiFileOldFormat);
               bool backupContainsDataLarge = Directory.Exists(dataLargeFileOldFormat) &&
                                              Directory.Exists(sdCardLargeFileOldFormat);

               // Conversion is used only when there is no complete .vdi pair. A single .vdi beside
               // a sparse pair still sends the flow here.
               if (!backupContainsDataVdi && backupContainsDataLarge)
               {
                   
                   bool restoreContainsVdi = Common.Utils.UpgradeAndroidUserData(dataLargeFileOldFormat,
                                                                                 sdCardLargeFileOldFormat,
                                                                                 dataFileNewFormat,
                                                                                 sdCardFileNewFormat,
                                                                                 false);
                   if (!restoreContainsVdi)
                   {
                       Logger.Error("Error in converting sparsefs to vdi");
                       // This removes whichever single .vdi file the backup folder held, since the
                       // complete-pair check above ruled out having both.
                       if (File.Exists(dataVdiFileOldFormat))
                           File.Delete(dataVdiFileOldFormat);
                       if (File.Exists(sdCardVdiFileOldFormat))
                           File.Delete(sdCardVdiFileOldFormat);
                       return false;
                   }
               }
               else if (backupContainsDataVdi)
               {
                   Logger.Info("Upgrade wont be marked as failure even if restore fails, so first try moving");
                   try
                   {
                       // If the Data move succeeds and the SDCard move throws, the Data file no
                       // longer exists in the old folder. The fallback below then copies only
                       // SDCard.
                       InstallerUtils.MoveFile(dataVdiFileOldFormat, dataFileNewFormat);
                       InstallerUtils.MoveFile(sdCardVdiFileOldFormat, sdCardFileNewFormat);
                   }
                   catch (Exception e)
                   {
                       Logger.Info("Caught exception: {0} Unable Move trying Copy ", e.ToString());
                       // When there is not enough space and the OEM flag is off, nothing is
                       // copied. The method goes on to the Root step and can still return true.
                       if (InstallerUtils.CheckSpaceAvailableForCopy(installerProperties))
                       {
                           if (File.Exists(dataVdiFileOldFormat))
                           {
                               Logger.Info("Copying file {0} to {1}", dataVdiFileOldFormat, dataFileNewFormat);
                               File.Copy(dataVdiFileOldFormat, dataFileNewFormat, true);
                           }
                           if (File.Exists(sdCardVdiFileOldFormat))
                           {
                               Logger.Info("Copying file {0}  to {1}", sdCardVdiFileOldFormat, sdCardFileNewFormat);
                               File.Copy(sdCardVdiFileOldFormat, sdCardFileNewFormat, true);
                           }
                       }
                       else if (Oem.Instance.IsRestoreDataFailureUpgradeFailure)
                       {
                           Logger.Info("restrore data failed , returning false");
                           return false;
                       }
                   }
               }
               else
               {
                   Logger.Info("No backup data exist");
               }

               // The Root/Prebundled restore runs only when neither image exists in the new
               // folder. One shipped image is enough to skip this step.
               if (!File.Exists(rootFileNewFormat) && !File.Exists(prebundledFileNewFormat))
               {
                   if (File.Exists(rootVdiFileOldFormat) && File.Exists(prebundledVdiFileOldFormat))
                   {
                       try
                       {
                           File.Move(rootVdiFileOldFormat, rootFileNewFormat);
                       }
                       catch (Exception)
                       {
                           Logger.Error("Got error in moving root vdi for partial upgrade...copying instead");
                           // This copy does not overwrite. If it throws, the outer catch returns
                           // false.
                           File.Copy(rootVdiFileOldFormat, rootFileNewFormat);
                       }
                       try
                       {
                           File.Move(prebundledVdiFileOldFormat, prebundledFileNewFormat);
                       }
                       catch (Exception)
                       {
                           Logger.Error("Got error in moving prebundled vdi for partial upgrade...copying instead");
                           File.Copy(prebundledVdiFileOldFormat, prebundledFileNewFormat);
                       }
                   }
                   else if (File.Exists(rootLargeFileOldFormat) && File.Exists(prebundledLargeFileOldFormat))
                   {
                       // On failure, the old .fs files in the backup folder are deleted before the
                       // method returns false.
                       bool restoreContainsVdi = Common.Utils.UpgradeAndroidFiles(rootLargeFileOldFormat,
                                                                                  prebundledLargeFileOldFormat,
                                                                                  rootFileNewFormat,
                                                                                  prebundledFileNewFormat,
                                                                                  true);
                       if (!restoreContainsVdi)
                       {
                           if (File.Exists(rootLargeFileOldFormat))
                               File.Delete(rootLargeFileOldFormat);
                           if (File.Exists(prebundledLargeFileOldFormat))
                               File.Delete(prebundledLargeFileOldFormat);
                           return false;
                       }
                   }
                   else
                   {
                       // The new folder has no Root/Prebundled image and the backup has no
                       // complete pair of either format, so the restore is reported as failed.
                       return false;
                   }
               }
           }
           catch (Exception e)
           {
               Logger.Error("Got exception in restore android data ex :{0} ", e.ToString());
               return false;
           }
           return true;
       }

        #endregion

       /// <summary>
       /// The old destination is renamed to "&lt;destDir&gt;_temp" first, and the finally block
       /// always deletes that folder. If moving sourceDir fails, the old contents are put back
       /// and the exception still propagates. An existing "&lt;destDir&gt;_temp" makes the
       /// first Directory.Move throw an IOException, which is not caught here.
       /// </summary>
       static void MoveDir(string sourceDir, string destDir)
       {
           Logger.Info("Moving source : {0} to destination :{1}", sourceDir, destDir);
           string tempDir = destDir + "_temp";
           try
           {
               Directory.Move(destDir, tempDir);
               Logger.Info("Move destination to temp successful");

           }
           catch (DirectoryNotFoundException ex)
           {
               // A missing destination is the normal case, so only this exception type is
               // tolerated. Any other failure of the rename escapes before sourceDir is touched.
               Logger.Info("Caught DirectoryNotFoundException : {0}", ex.ToString());
           }
           try
           {
               Directory.Move(sourceDir,destDir);
           }
           catch
           {
               if (Directory.Exists(tempDir))
               {
                   Directory.Move(tempDir, destDir);
               }
               throw;
           }
           finally
           {
               Logger.Info("finally executing code to delete {0}", tempDir);
               // This runs on success and on failure alike. After a successful rollback, tempDir
               // no longer exists.
               InstallerUtils.DeleteDirectory(tempDir);
               
           }
       }

       // Copy Gadget directory. Copy all files, copy sub-directories and delete when done if required.
       // Ignore sub-directories, do not recurse into them.
       public static bool CopyDir(string srcDir, string dstDir, bool deleteAfterCopy)
       {
           // This becomes false as soon as any single file copy fails, and it is the value
           // returned.
           bool procced = true;

           // A missing source counts as success, which callers such as PreserveAndroidUserData
           // rely on when an optional folder is absent.
           if (!Directory.Exists(srcDir))
           {
               Logger.Error("Directory does not exist: " + srcDir);
               return true;
           }

           // An empty source is deleted even when deleteAfterCopy is false. Any existing dstDir is
           // left as it is.
           if (Common.Utils.IsDirectoryEmpty(srcDir))
           {
               Logger.Info(string.Format("{0} is empty. Deleting it.", srcDir));
               InstallerUtils.DeleteDirectory(srcDir);
               return true;
           }

           Logger.Info("Copy: " + srcDir + " -> " + dstDir);
           // The destination is replaced, not merged. A failed delete is ignored, and the wait
           // below gives a slow delete time to finish.
           if (Directory.Exists(dstDir))
           {
               Logger.Info("Deleting stale folder: " + dstDir);
               try
               {
                   InstallerUtils.DeleteDirectory(dstDir);
               }
               catch (Exception ex)
               {
                   Logger.Error("Exception when deleting " + dstDir + ". Ignoring");
                   Logger.Error(ex.Message);
               }
           }

           // The total wait is 1 to 4 seconds. For example, if dstDir still exists after the first
           // second, the loop checks up to three more times. If the folder is still there after
           // that, CreateDirectory does nothing, and any copy onto a file that remains throws and
           // sets procced to false.
           Thread.Sleep(1000);

           // Wait for 3 more seconds if dstDir was deleted in multiple steps
           int timeout = 3;
           while (timeout > 0 && Directory.Exists(dstDir))
           {
               timeout--;
               Thread.Sleep(1000);
           }

           Directory.CreateDirectory(dstDir);

           // Copy subdirectories
           string[] directories = Directory.GetDirectories(srcDir);
           foreach (string srcSubDir in directories)
           {
               // Only one level is copied. Files inside each immediate subfolder are copied, but
               // folders nested deeper are not created.
               string dstSubDir = dstDir + "\\" + InstallerUtils.GetDir(srcSubDir);
               Directory.CreateDirectory(dstSubDir);

               string[] files = Directory.GetFiles(srcSubDir);
               foreach (string srcFile in files)
               {
                   string dstFile = dstSubDir + "\\" + Path.GetFileName(srcFile);
                   Logger.Info("Copy: " + srcFile + " -> " + dstFile);
                   try
                   {
                       // No overwrite is requested, so any file left behind by an incomplete
                       // delete of dstDir makes this copy fail.
                       File.Copy(srcFile, dstFile);
                   }
                   catch (Exception ex)
                   {
                       Logger.Error("Exception when copying " + srcFile);
                       Logger.Error(ex.Message);
                       procced = false;
                   }
               }
           }

           // Copy files in the top level folder
           {
               string[] files = Directory.GetFiles(srcDir);
               foreach (string srcFile in files)
               {
                   string dstFile = Path.Combine(dstDir, Path.GetFileName(srcFile));
                   Logger.Info("Copy: " + srcFile + " -> " + dstFile);
                   try
                   {
                       File.Copy(srcFile, dstFile);
                   }
                   catch (Exception ex)
                   {
                       Logger.Error("Exception when copying " + srcFile);
                       Logger.Error(ex.Message);
                       procced = false;
                   }
               }
           }

           // The source is deleted only when every copy succeeded. A failed delete is only logged.
           if (deleteAfterCopy && procced)
           {
               Logger.Info("Deleting folder: " + srcDir);
               try
               {
                   InstallerUtils.DeleteDirectory(srcDir);
               }
               catch (Exception ex)
               {
                   Logger.Error("Exception when deleting " + srcDir + ". Ignoring");
                   Logger.Error(ex.Message);
               }
           }

           return procced;
       }
   }
}
