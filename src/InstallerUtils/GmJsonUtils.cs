/*
 * Rebuilds the installed-apps JSON list during an install or upgrade. MergeGameManagerJson reads
 * the newly shipped file and the text of a backup. It keeps every backup entry, appends shipped
 * entries whose package is not in the backup, and rewrites the shipped file through a temporary
 * file. MergeGameManagerAndAppPlayerJson reads apps.json from the gadget directory and
 * installedApps.json from a given home directory, and hands each app-player entry that the second
 * lacks to GMAppsManager, skipping ignored packages. GetJson and GetAppPlayerJson turn parsed JSON
 * arrays into App and AppPlayerJson objects, and WriteJson turns App objects back into JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeTitans.JSon;
using System.IO;
using System.Security.Cryptography;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    static class GmJsonUtils
    {
        #region private variables
        /// <summary>
        /// Package names that MergeGameManagerAndAppPlayerJson never copies into
        /// installedApps.json; the check is Array.IndexOf, so a match must be exact and is
        /// case-sensitive.
        /// </summary>
        private static string[] sIgnoredPackages = new string[]
            {
                "com.brilalix.help",
                "com.facebook.katana",
                "com.twitter.android",
                "com.amazon.venezia",
                "getjar.android.client",
                "me.onemobile.android",
                "com.brilalix.chartappV3"
            };
        #endregion
        #region Utility functions
        /// <summary>
        /// One entry of the installed-apps JSON; its members use the same key names that the JSON
        /// constructor reads and that WriteJson writes.
        /// </summary>
        public class App
        {
            public string title;
            public string pkgName;
            public string activity;
            public string iconUrl;
            public string apkUrl;
            public string helpurl;
            /// <summary>
            /// Kept as the raw string from the JSON; nothing here parses it.
            /// </summary>
            public string last_used;
            /// <summary>
            /// Read and written as a JSON number; the seven-string constructor never sets it, so it
            /// stays 0 there.
            /// </summary>
            public int version;

            /// <summary>
            /// Reads all eight keys with no fallback, so any exception while reading a key leaves
            /// this constructor, and GetJson then fails for the whole array.
            /// </summary>
            public App(IJSonObject app)
            {
                title = app["title"].StringValue;
                pkgName = app["pkgName"].StringValue;
                activity = app["activity"].StringValue;
                iconUrl = app["iconUrl"].StringValue;
                apkUrl = app["apkUrl"].StringValue;
                helpurl = app["helpurl"].StringValue;
                version = app["version"].Int32Value;
                last_used = app["last_used"].StringValue;
            }

            /// <summary>
            /// Field-by-field constructor; version is not a parameter and keeps its default of 0.
            /// </summary>
            public App(string _title, string _pkgName, string _activity, string _iconUrl, string _apkurl, string _helpurl, string _last_used)
            {
                title = _title;
                pkgName = _pkgName;
                activity = _activity;
                iconUrl = _iconUrl;
                apkUrl = _apkurl;
                helpurl = _helpurl;
                last_used = _last_used;
            }
        }


        /// <summary>
        /// One entry of the app player's apps.json, used only as input: the merge uses its name,
        /// package, activity, img and version.
        /// </summary>
        public class AppPlayerJson
        {
            public string img;
            public string name;
            /// <summary>
            /// Read from the JSON but not used anywhere in this file.
            /// </summary>
            public string system;
            public string package;
            public string appstore;
            public string activity;
            public string version;

            public AppPlayerJson(IJSonObject app)
            {
                img = app["img"].StringValue;
                name = app["name"].StringValue;
                package = app["package"].StringValue;
                activity = app["activity"].StringValue;
                system = app["system"].StringValue;
                // Only appstore and version are optional: any exception while reading either gives
                // "Unknown", while the other five keys have no fallback.
                try
                {
                    appstore = app["appstore"].StringValue;
                }
                catch
                {
                    appstore = "Unknown";
                }

                try
                {
                    version = app["version"].StringValue;
                }
                catch
                {
                    version = "Unknown";
                }
            }
        }

        #endregion
        #region Public IO functions

        /// <summary>
        /// Merge gamemanager json file with new installer's installerUtils
        /// </summary>        
        internal static void MergeGameManagerJson(string originalJsonFile, string backupJsonFileContent, string dataDir)
        {
            Logger.Info("Merging json");
            StreamReader reader;
            string originalJsonContent;
            JSonReader jsonReader;
            // Holds the backup's package names; List.Contains is a linear search, so the merge
            // does about backup × shipped comparisons.
            List<string> existingApps = new List<string>();

            // The shipped file must exist and parse; errors here are not caught, so they reach the
            // caller before anything is written.
            reader = new StreamReader(originalJsonFile);
            originalJsonContent = reader.ReadToEnd();
            reader.Close();
            jsonReader = new JSonReader();
            App[] originalJson = GetJson(jsonReader.ReadAsJSonObject(originalJsonContent));
            jsonReader = new JSonReader();

            // Starts empty so that corrupt backup text leaves a merge of only the shipped entries
            // instead of aborting.
            App[] backupJson = new App[0];
            try
            {
                backupJson = GetJson(jsonReader.ReadAsJSonObject(backupJsonFileContent));
            }
            catch (Exception ex)
            {
                Logger.Error("Backup json corrupt:");
                Logger.Error(ex.ToString());
            }
            for (int i = 0; i < backupJson.Length; i++)
            {
                existingApps.Add(backupJson[i].pkgName);
            }
            int count = 0;
            // Every shipped entry's iconUrl, taken as a file name under dataDir, is turned into a
            // file URI, whether or not the entry is kept; count tallies the entries whose package
            // is not in the backup.
            for (int i = 0; i < originalJson.Length; i++)
            {
                string fileName = originalJson[i].iconUrl;
                string path = Path.Combine(dataDir, fileName);
                originalJson[i].iconUrl = Utils.GetFileURI(path);

                if (!existingApps.Contains(originalJson[i].pkgName))
                {
                    count++;
                }
            }
            // Example: backup A, B, C and shipped B, D give count 1 and a merged list A, B, C, D,
            // with the backup's B winning; two shipped entries with the same new package are both
            // counted and both kept.
            App[] mergedJson = new App[backupJson.Length + count];
            int j;
            // j is declared outside the loop so the second loop continues filling right after the
            // backup entries.
            for (j = 0; j < backupJson.Length; j++)
            {
                mergedJson[j] = backupJson[j];
            }
            for (int i = 0; i < originalJson.Length; i++)
            {
                if (!existingApps.Contains(originalJson[i].pkgName))
                {
                    mergedJson[j] = originalJson[i];
                    j++;
                }
            }
			try
			{
				JSonWriter writer = new JSonWriter();
                WriteJson(mergedJson, writer);
                // The new content is written to a .tmp file first, so the original is replaced
                // only after the full text is on disk.
                StreamWriter mergedWriter = new StreamWriter(originalJsonFile + ".tmp");
				mergedWriter.Write(writer.ToString());
                mergedWriter.Close();

                // in ms where write/move operation is not atomic, it is better to backup first than delete and move.
                // That way, if Write operation FAILS, we have original file untouched.
                // just a cautious measure
                File.Copy(originalJsonFile, originalJsonFile + ".bak", true);
                // File.Move throws if the destination exists, so the original must be deleted
                // before the .tmp is moved into its place.
                File.Delete(originalJsonFile);
                File.Move(originalJsonFile + ".tmp", originalJsonFile);
                File.Delete(originalJsonFile + ".bak");

            }
            catch (Exception ex)
            {
                Logger.Error("Exception when writing merged json");
                Logger.Error(ex.ToString());
                // Any failure in the write sequence restores the original from .bak if that copy
                // was made; the .tmp and .bak files are then left where they are.
                if (File.Exists(originalJsonFile + ".bak"))
                {
                    File.Copy(originalJsonFile + ".bak", originalJsonFile, true);
                }
            }
		
		}
        #endregion

        /// <summary>
        /// Emits the App array as one JSON array of objects with eight members in a fixed order,
        /// version as a number; MergeGameManagerJson takes the writer's text as the new file
        /// content.
        /// </summary>
        private static void WriteJson(App[] json, IJSonWriter writer)
        {
            Logger.Info("Writing json object array to json writer");
            writer.WriteArrayBegin();
            for (int i = 0; i < json.Length; i++)
            {
                writer.WriteObjectBegin();
                writer.WriteMember("title", json[i].title);
                writer.WriteMember("pkgName", json[i].pkgName);
                writer.WriteMember("activity", json[i].activity);
                writer.WriteMember("iconUrl", json[i].iconUrl);
                writer.WriteMember("apkUrl", json[i].apkUrl);
                writer.WriteMember("helpurl", json[i].helpurl);
                writer.WriteMember("version", json[i].version);
                writer.WriteMember("last_used", json[i].last_used);
                writer.WriteObjectEnd();
            }
            writer.WriteArrayEnd();
        }

        #region Merge Functions for 0.11.0
        /// <summary>
        /// A missing apps.json or one that does not parse makes this return quietly. An
        /// installedApps.json that cannot be opened throws out of this method, while one that does
        /// not parse is logged and the method returns.
        /// </summary>
        internal static void MergeGameManagerAndAppPlayerJson(string gmHomeDir)
        {
            Logger.Info("Merging game manager and app player json");
            string appPlayerJsonFile = Path.Combine(Strings.GadgetDir, "apps.json");
            if (!File.Exists(appPlayerJsonFile))
            {
                Logger.Info(appPlayerJsonFile + " does not exist");
                return;
            }
            StreamReader reader = new StreamReader(appPlayerJsonFile);
            string appPlayerJsonContent = reader.ReadToEnd();
            reader.Close();
            // The same JSonReader instance is used again to parse installedApps.json.
            JSonReader jsonReader = new JSonReader();
            AppPlayerJson[] appPlayerJson;
            try
            {
                appPlayerJson = GetAppPlayerJson(jsonReader.ReadAsJSonObject(appPlayerJsonContent));
            }
            catch (Exception ex)
            {
                Logger.Error(appPlayerJsonFile + " is corrupt:");
                Logger.Error(ex.ToString());
                return;
            }

            string gmJsonFilePath = Path.Combine(gmHomeDir, "installedApps.json");
            reader = new StreamReader(gmJsonFilePath);
            string gmJsonContent = reader.ReadToEnd();
            reader.Close();
            App[] gmJson;
            try
            {
                gmJson = GetJson(jsonReader.ReadAsJSonObject(gmJsonContent));
            }
            catch (Exception ex)
            {
                Logger.Error(gmJsonFilePath + " is corrupt:");
                Logger.Error(ex.ToString());
                return;
            }

            List<string> existingApps = new List<string>();
            for (int k = 0; k < gmJson.Length; k++)
            {
                existingApps.Add(gmJson[k].pkgName);
            }
            // Example: apps.json with packages X, Y and an ignored one, and installedApps.json
            // holding Y, adds only X. existingApps is not updated as entries are added, so a
            // package repeated in apps.json reaches AddToGameManagerJson each time.
            for (int i = 0; i < appPlayerJson.Length; i++)
            {
                if (!existingApps.Contains(appPlayerJson[i].package))
                {
                    if (Array.IndexOf(sIgnoredPackages, appPlayerJson[i].package) == -1)
                    {
                        AddToGameManagerJson(appPlayerJson[i].name, appPlayerJson[i].package, appPlayerJson[i].activity, appPlayerJson[i].img, appPlayerJson[i].version);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the app's icon from the gadget directory to Strings.GameManagerHomeDir as
        /// "&lt;package&gt;.png", overwriting any old copy. That directory does not depend on the
        /// gmHomeDir given to the caller. A failed copy is only logged, and the entry is still
        /// added with a URI to the target path. The entry is then built with two empty strings plus
        /// the version, added through GMAppsManager, and timestamped by package.
        /// </summary>
        private static void AddToGameManagerJson(string appName, string package, string activity, string icon, string version)
        {
            GMAppInfo appInfo = null;

            string fileName = package + ".png";
            string gadgetIconPath = Path.Combine(Strings.GadgetDir, icon);
            string gmIconPath = Path.Combine(Strings.GameManagerHomeDir, fileName);
            try
            {
                File.Copy(gadgetIconPath, gmIconPath, true);
            }
            catch (Exception exc)
            {
                Logger.Error("There occured an error while copying image...Err : " + exc.ToString());
            }
            string iconUrl = Utils.GetFileURI(gmIconPath);
            appInfo = new GMAppInfo(appName, iconUrl, package, activity, "", "", version);
            Logger.Debug("Adding to installedApps json");
            if (appInfo != null)
            {
                GMAppsManager gmAppsManager = new GMAppsManager(GMAppsManager.JSON_TYPE_INSTALLED_APPS);
                gmAppsManager.AddToJson(appInfo);
                gmAppsManager.UpdateAppTimeStamp(appInfo.package);
            }
        }
        #endregion
        /// <summary>
        /// Expects the parsed value to be an array and builds one App per element; an empty array
        /// gives an empty result, and one bad element makes the whole call throw.
        /// </summary>
        public static App[] GetJson(IJSonObject input)
        {
            Logger.Info("Converting json string to object array");
            App[] apps = new App[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                apps[i] = new App(input[i]);
            }
            return apps;
        }
        /// <summary>
        /// Same conversion for apps.json entries; elements without appstore or version still
        /// convert, with "Unknown" in those fields.
        /// </summary>
        public static AppPlayerJson[] GetAppPlayerJson(IJSonObject input)
        {
            Logger.Info("Converting app Player json string to object array");
            AppPlayerJson[] apps = new AppPlayerJson[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                apps[i] = new AppPlayerJson(input[i]);
            }
            return apps;
        }


    }
}
