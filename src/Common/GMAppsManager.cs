/*
 * Keeps a JSON list of apps in the game manager's home folder, with one entry per package. Each
 * call reads the whole file into rows of eight values, changes the rows and writes the whole file
 * back. Positions 0 to 6 of a row hold the string members in sKeys order, and position 7 holds the
 * version number. Nothing is held between calls except the file's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CodeTitans.JSon;

namespace BrilaLix.hyperDroid.Common
{
    public class GMAppInfo
    {
        public string name;
        public string iconUrl;
        public string package;
        public string activity;
        public string apkUrl;
        public string helpUrl;
        /// <summary>
        /// The version is kept as text; AddToJson stores it as a number, or 0 when it does not
        /// parse.
        /// </summary>
        public string version;

        public GMAppInfo(string name, string iconUrl, string package, string activity, string apkUrl, string helpUrl, string version)
        {
            this.name = name;
            this.iconUrl = iconUrl;
            this.package = package;
            this.activity = activity;
            this.apkUrl = apkUrl;
            this.helpUrl = helpUrl;
            this.version = version;
        }
    }

    // Edits the game manager's app list (<jsonType>.json in its home folder): an array of objects with
    // title, pkgName, activity, iconUrl, apkUrl, helpurl, version (a number) and last_used.
    public class GMAppsManager
    {
        /// <summary>
        /// Passed to the constructor, this selects installedApps.json.
        /// </summary>
        public const string JSON_TYPE_INSTALLED_APPS = "installedApps";
        /// <summary>
        /// Member names in row order: row[1] is the package that entries are matched on, and row[6]
        /// is the last-used time.
        /// </summary>
        private static readonly string[] sKeys = new string[] { "title", "pkgName", "activity", "iconUrl", "apkUrl", "helpurl", "last_used" };
        private string mJsonFile;

        public GMAppsManager(string jsonType)
        {
            // Strings.GameManagerHomeDir reads the install folder from the registry, so the path
            // is fixed when the manager is constructed.
            mJsonFile = Path.Combine(Strings.GameManagerHomeDir, jsonType + ".json");
        }

        public void AddToJson(GMAppInfo info)
        {
            int version;
            int.TryParse(info.version, out version);
            List<object[]> apps = ReadApps();
            // Any entry with the same package is removed before the new one is appended, so adding
            // an app twice leaves one entry, now last in the list, with an empty last_used.
            apps.RemoveAll(app => info.package.Equals(app[1]));
            apps.Add(new object[] { info.name, info.package, info.activity, info.iconUrl, info.apkUrl, info.helpUrl, "", version });
            WriteApps(apps);
        }

        public void UpdateAppTimeStamp(string package)
        {
            List<object[]> apps = ReadApps();
            foreach (object[] app in apps)
            {
                if (package.Equals(app[1]))
                {
                    // Every entry of that package gets the local time in year-month-day
                    // hour:minute:second form. An unknown package leaves the entries unchanged,
                    // but the file is still rewritten.
                    app[6] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            WriteApps(apps);
        }

        // each app as its seven strings (in sKeys order) and its version
        private List<object[]> ReadApps()
        {
            List<object[]> apps = new List<object[]>();
            if (!File.Exists(mJsonFile))
            {
                return apps;
            }
            IJSonObject json = new JSonReader().ReadAsJSonObject(File.ReadAllText(mJsonFile));
            for (int i = 0; i < json.Length; i++)
            {
                object[] app = new object[sKeys.Length + 1];
                for (int k = 0; k < sKeys.Length; k++)
                {
                    app[k] = json[i][sKeys[k]].StringValue;
                }
                app[sKeys.Length] = json[i]["version"].Int32Value;
                apps.Add(app);
            }
            return apps;
        }

        private void WriteApps(List<object[]> apps)
        {
            JSonWriter writer = new JSonWriter();
            writer.WriteArrayBegin();
            foreach (object[] app in apps)
            {
                writer.WriteObjectBegin();
                for (int k = 0; k < sKeys.Length; k++)
                {
                    writer.WriteMember(sKeys[k], (string)app[k]);
                }
                writer.WriteMember("version", (int)app[sKeys.Length]);
                writer.WriteObjectEnd();
            }
            writer.WriteArrayEnd();
            File.WriteAllText(mJsonFile, writer.ToString());
        }
    }
}
