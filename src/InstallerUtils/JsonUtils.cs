/*
 * Restores user-added app entries into a freshly installed apps.json. MergeJson parses the new
 * file and a backup file into App objects, keeps all new entries, appends backup entries whose
 * system field is "0", and writes the result over the new file through WriteJson. App and its
 * helpers are private, so MergeJson is the only entry point.
 */
using System;
using CodeTitans.JSon;
using System.IO;
using System.Security.Cryptography;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.InstallerUtils
{
	static class JsonUtils
    {
        #region Utility functions
		/// <summary>
		/// Five members are required; if reading display, url or version throws, it falls back to
		/// null, and appstore falls back to "Unknown".
		/// </summary>
		private class App
		{
			public string name;
            public string img;
            public string package;
            public string activity;
            public string system;
			public string appstore;
            public string display;
			public string url;
			public string version;

            public App(IJSonObject app)
            {
                name = app["name"].StringValue;
                img = app["img"].StringValue;
                package = app["package"].StringValue;
                activity = app["activity"].StringValue;
                system = app["system"].StringValue;

                try
                {
                    display = app["display"].StringValue;
                }
                catch
                {
                    display = null;
                }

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
					url = app["url"].StringValue;
				}
				catch
				{
					url = null;
				}
                
                try
                {
                    version = app["version"].StringValue;
                }
                catch
                {
                    version = null;
                }
            }

		}

		/// <summary>
		/// Expects an array and builds one App per element; one element that fails to convert makes
		/// the whole call throw.
		/// </summary>
		private static App[] getJson(IJSonObject input)
		{
            Logger.Info("Converting json string to object array");
			App[] apps = new App[input.Length];
			for (int i = 0; i < input.Length; i++ )
			{
				apps[i] = new App(input[i]);
			}
			return apps;
		}

		/// <summary>
		/// Writes name, img, package, activity and system always, then version, display, url and
		/// appstore only when non-null. Since parsing never leaves appstore null, it is always
		/// written, including "Unknown".
		/// </summary>
		private static void WriteJson(App[] json, IJSonWriter writer)
		{
            Logger.Info("Writing json object array to json writer");
			writer.WriteArrayBegin();
			for (int i = 0; i < json.Length; i++)
			{
				writer.WriteObjectBegin();
				writer.WriteMember("name", json[i].name);
                writer.WriteMember("img", json[i].img);
                writer.WriteMember("package", json[i].package);
                writer.WriteMember("activity", json[i].activity);
                writer.WriteMember("system", json[i].system);
                if (json[i].version != null)
                    writer.WriteMember("version", json[i].version);
                if (json[i].display != null)
					writer.WriteMember("display", json[i].display);
				if (json[i].url != null)
					writer.WriteMember("url", json[i].url);
                if (json[i].appstore != null)
                    writer.WriteMember("appstore", json[i].appstore);
				writer.WriteObjectEnd();

			}
			writer.WriteArrayEnd();
		}
		#endregion
        #region Public IO functions

        /// <summary>
        /// Merge backup apps json with new installer's client/apps.json
        /// made this way to restore backups of older versions
        /// </summary>        
		internal static void MergeJson(string originalJsonFile ,string backupJsonFile)
        {
			Logger.Info("Merging " + originalJsonFile + " with " + backupJsonFile);
            // Only parsing of the backup text is guarded; failing to open or parse the new file,
            // or to open the backup file, throws before anything is written.
            StreamReader reader = new StreamReader(originalJsonFile);
            string originalJsonContent = reader.ReadToEnd();
            reader.Close();
            JSonReader jsonReader = new JSonReader();
            App[] originalJson = getJson(jsonReader.ReadAsJSonObject(originalJsonContent));

            reader = new StreamReader(backupJsonFile);
            string backupJsonContent = reader.ReadToEnd();
            reader.Close();
            jsonReader = new JSonReader();

            App[] backupJson = new App[0];
            try
            {
                backupJson = getJson(jsonReader.ReadAsJSonObject(backupJsonContent));
            }
            catch (Exception ex)
            {
                Logger.Error("Backup json corrupt:");
                Logger.Error(ex.ToString());

            }

			// Backup entries are kept only when system is exactly the string "0". Example: 5 new
			// entries and a backup of 4 with two "0" entries give 7; no check is made for the same
			// package appearing in both lists.
			int count = 0;
			for(int i = 0;i<backupJson.Length;i++)
			{
				if (backupJson[i].system == "0")
				    count++;
			}
			App[] mergedJson = new App[originalJson.Length + count];
			int j;
			for (j = 0; j < originalJson.Length; j++)
			{
				mergedJson[j] = originalJson[j];
			}
			for (int i = 0; i < backupJson.Length; i++)
			{
				if (backupJson[i].system == "0")
				    mergedJson[j++] = backupJson[i];
			}
			JSonWriter writer = new JSonWriter();
			WriteJson(mergedJson,writer);
            // Writes straight over the new file with no temporary copy, so a failure mid-write
            // leaves it partly written.
            StreamWriter mergedWriter = new StreamWriter(originalJsonFile);
            mergedWriter.Write(writer.ToString());
            mergedWriter.Close();
        }

        #endregion
	}
}
