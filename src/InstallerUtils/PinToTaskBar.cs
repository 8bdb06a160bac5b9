/*
 * Holds two VBScript templates as string constants, one that pins a desktop shortcut to the
 * taskbar and one that unpins it. Each script opens a shell folder and, if the shortcut file
 * exists, finds the folder item with the given name and invokes the verb whose display name
 * matches. The @@DESKTOPFOLDER@@, @@SHORTCUTPATH@@ and @@SHORTCUTNAME@@ markers must be replaced
 * with real values before the script runs; the classes hold no other members.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using BrilaLix.hyperDroid.Common;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    public class PinToTaskBar
    {
        #region Public Funtions
        /// <summary>
        /// The verb is matched by its exact display text, including the "&amp;" accelerator marker,
        /// so menu text worded any other way matches nothing and the script ends without effect, as
        /// it does when the file is missing or no item has that name; the trailing " _" is VBScript
        /// line continuation.
        /// </summary>
        public const String GENERICVBFILE = "Option Explicit\n" +
                                      "Dim ShellApp, FSO, Desktop\n" +
                                      "Set ShellApp = CreateObject(\"Shell.Application\")\n" +
                                      "Set FSO = CreateObject(\"Scripting.FileSystemObject\")\n" +
                                      "Set Desktop =  ShellApp.NameSpace(\"@@DESKTOPFOLDER@@\")\n"+
					"Dim LnkFile\n" +
					"LnkFile = \"@@SHORTCUTPATH@@\"\n"+
					"If(FSO.FileExists(LnkFile)) Then\n" +
					"Dim verb\n" +
					"Dim desktopImtes, item\n"+
					"Set desktopImtes = Desktop.Items()\n"+
					"For Each item in desktopImtes\n" +
					"If (item.Name = \"@@SHORTCUTNAME@@\") Then\n" +
					"For Each verb in item.Verbs\n" +
	                                      "If (verb.Name = \"Pin to Tas&kbar\") _\n" +
		                              "Then\n" +
        		                      "verb.DoIt\n" +
					"End If\n"+
					"Next\n" +
					"End If\n"+
					"Next\n"+
					"End If";
        #endregion
        #region Constructor
        #endregion
        #region Public Properties
        #endregion
        #region Public Methods
        #endregion
        #region Private Properties
        #endregion
        #region Private Methods
        #endregion
        #region Private Members
        #endregion
    }

    public class UnpinFromTaskBar
    {
        #region Public Funtions
        /// <summary>
        /// Same script as PinToTaskBar except for the verb text matched, so edits to one template
        /// usually need the same change in the other.
        /// </summary>
        public const String GENERICVBFILE = "Option Explicit\n" +
                                      "Dim ShellApp, FSO, Desktop\n" +
                                      "Set ShellApp = CreateObject(\"Shell.Application\")\n" +
                                      "Set FSO = CreateObject(\"Scripting.FileSystemObject\")\n" +
                                      "Set Desktop =  ShellApp.NameSpace(\"@@DESKTOPFOLDER@@\")\n" +
                                      "Dim LnkFile\n" +
                                      "LnkFile = \"@@SHORTCUTPATH@@\"\n" +
                                      "If(FSO.FileExists(LnkFile)) Then\n" +
                                      "Dim verb\n" +
                                      "Dim desktopImtes, item\n" +
                                      "Set desktopImtes = Desktop.Items()\n" +
                                      "For Each item in desktopImtes\n" +
                                      "If (item.Name = \"@@SHORTCUTNAME@@\") Then\n" +
                                      "For Each verb in item.Verbs\n" +
                                      "If (verb.Name = \"Unpin from Tas&kbar\") _\n" +
                                      "Then\n" +
                                      "verb.DoIt\n" +
                                      "End If\n" +
                                      "Next\n" +
                                      "End If\n" +
                                      "Next\n" +
                                      "End If";
        #endregion
        #region Constructor
        #endregion
        #region Public Properties
        #endregion
        #region Public Methods
        #endregion
        #region Private Properties
        #endregion
        #region Private Methods       
        #endregion
        #region Private Members
        #endregion
    }
}
