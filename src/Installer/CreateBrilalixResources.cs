/*
 * Sets up the Windows shortcuts after files are installed. CreateResources first deletes the old
 * shortcuts the OEM lists. It then creates the desktop and Start-menu shortcuts, using the
 * game-manager launcher or HD-StartLauncher.exe depending on the OEM. It can also create a
 * library, depending on the OEM.
 */
using System;
using System.IO;
using BrilaLix.hyperDroid.InstallerUtils;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.Installer
{
    using InstallerUtils = global::BrilaLix.hyperDroid.InstallerUtils.InstallerUtils;
    class CreateBrilalixResources
    {

        /// <summary>
        /// CSIDL shell folder id for the all-users desktop, passed to InstallerUtils.GetFolderPath.
        /// </summary>
        const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019;
        const int CSIDL_COMMON_STARTMENU = 0x0016;

        /// <summary>
        /// Builds the icon and launcher paths from the given folder, then makes the desktop
        /// shortcut. The Start-menu shortcut is made only if the desktop one was created. Every
        /// exception, including the one Path.Combine throws for a null shortcut name, is logged and
        /// swallowed, so the caller always continues.
        /// </summary>
        internal void CreateGameManagerShortcutsAndIcons(string gameManagerDir)
        {
            try
            {
                string iconPath = Path.Combine(gameManagerDir, "BrilaLix.ico");
                string launcherPath = Path.Combine(gameManagerDir, "BrilaLix.exe");
                string shortcutFileName = Oem.Instance.DesktopShortcutFileName;
                string desktopPath = InstallerUtils.GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
                string fullpath = Path.Combine(desktopPath, shortcutFileName);

                bool created = InstallerUtils.CreateShorcut(launcherPath, fullpath, iconPath);
                if (created)
                {
                    InstallerUtils.CreateStartMenuShortcut(shortcutFileName);
                }
            }
            catch(Exception ex)
            {
                Logger.Error("got exception in creating gamemanager shortcuts, ignoring the errors err:{0}", ex.ToString());
            }
        }

        internal void CreateResources(string installDir, string dataDir)
        {
            Logger.Info("CreateResources start");
            // Each listed name is removed both as a launcher shortcut and as a Start-menu
            // shortcut, before any new shortcut is created.
            var files = Oem.Instance.DeleteDesktopShortcutFileNames;
            if (files.Count > 0)
            {
                foreach (string item in files)
                {
                    InstallerUtils.DeleteStartLauncherShortcut(item);
                    InstallerUtils.DeleteStartMenuShortcut(item);
                }
            }

            // The game-manager branch passes installDir as the folder that holds BrilaLix.exe and
            // BrilaLix.ico.
            if (Oem.Instance.IsOemWithGameManagerData)
            {
                Logger.Info("Create shortcuts for gamemanager");
                //Shortcut for BrilaLix.exe in gamemanager directory
                CreateGameManagerShortcutsAndIcons(installDir);
            }
            else
            {
                Logger.Info("Creating shortcuts for non GM installation");
                //Installer Desktop Shortcut
                string shortcutFileName = Oem.Instance.DesktopShortcutFileName;
                // An empty or null name skips both shortcuts. Unlike the game-manager branch, this
                // branch catches no exceptions, so they reach the caller.
                if (!string.IsNullOrEmpty(shortcutFileName))
                {
                    string desktopPath = InstallerUtils.GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
                    string fullpath = Path.Combine(desktopPath, shortcutFileName);

                    string iconPath = installDir + "\\ProductLogo.ico";
                    string launcherPath = Path.Combine(installDir, "HD-StartLauncher.exe");

                    //Create the desktop shortcut
                    bool created = InstallerUtils.CreateShorcut(launcherPath, fullpath, iconPath);
                    if (created)
                    {
                        Logger.Info("the desktop shortcut created successfully, Now trying to create the start menu shortcut");
                        InstallerUtils.CreateStartMenuShortcut(shortcutFileName);
                    }
                }

            }
            // The library step runs after either branch and depends only on this OEM flag.
            if (Oem.Instance.IsLibraryShortcutToBeCreated) 
            {
                InstallerUtils.CreateLibrary(installDir, dataDir);
            }
		}
    }
}
