/*
 * Holds the OEM's product settings and reads them once, at type load, from Oem.cfg. Property
 * initializers set the defaults first. Then each key=value line whose key names a public property
 * overwrites that property by reflection. Features tests bits of the WindowsOEMFeatures mask from
 * that same instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BrilaLix.hyperDroid.Common
{
    // The OEM's settings: key=value lines of Oem.cfg beside the running programs, the keys being these
    // property names (a list is comma separated). A missing key keeps its default.
    public class Oem
    {
        private static readonly Oem sInstance = new Oem(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Oem.cfg"));

        public static Oem Instance
        {
            get { return sInstance; }
        }

        public string OEM { get; set; } = "BrilaLix";
        public string CloudBaseUrl { get; set; } = "https://cloud.example";
        public uint AndroidFeatureBits { get; set; }
        public uint AppsOEMFeaturesBits { get; set; }
        public ulong WindowsOEMFeatures { get; set; }
        public string DNSValue { get; set; } = "8.8.8.8";
        public string CustomDPI { get; set; } = "";
        public string DesktopShortcutFileName { get; set; } = "Start BrilaLix.lnk";
        public List<string> DeleteDesktopShortcutFileNames { get; set; } = new List<string>();
        public bool IsTagTextFilePresentForOem { get; set; }
        public bool IsOemWithGameManagerData { get; set; }
        public bool IsUseProgramFilesAsInstallDir { get; set; }
        public bool IsShowUIDuringInstallationUninstallation { get; set; } = true;
        public bool IsDotnet3Point5Required { get; set; }
        public bool IsDotnet4Point5Required { get; set; }
        public bool IsAddMessagingSupport { get; set; }
        public bool IsRestoreDataFailureUpgradeFailure { get; set; }
        public bool IsRestoreAndSaveAndroidData { get; set; } = true;
        public bool IsLookForPartnerFile { get; set; }
        public bool IsRunDirectoryPermissionOnBrilaLixFolder { get; set; }
        public bool IsCreateControlPanelUninstallEntry { get; set; } = true;
        public bool IsNotifyChangesToParentWindow { get; set; }
        public bool IsLibraryShortcutToBeCreated { get; set; }

        private Oem(string cfgPath)
        {
            if (!File.Exists(cfgPath))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(cfgPath))
            {
                int i = line.IndexOf('=');
                // The key must match a property name exactly, case included. Unknown keys and
                // lines without '=' are ignored.
                PropertyInfo prop = i > 0 ? GetType().GetProperty(line.Substring(0, i).Trim()) : null;
                if (prop == null)
                {
                    continue;
                }
                string value = line.Substring(i + 1).Trim();
                if (prop.PropertyType == typeof(List<string>))
                {
                    // A list value is split on commas, with empty pieces and surrounding spaces
                    // dropped: "a, b,,c" gives a, b and c.
                    prop.SetValue(this, value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList());
                }
                else
                {
                    // Convert.ChangeType parses with the invariant culture: bools as true or false
                    // in any case, and numbers in decimal. A value that will not convert throws,
                    // and since this runs in the static initializer, the Oem type then fails to
                    // initialize.
                    prop.SetValue(this, Convert.ChangeType(value, prop.PropertyType, CultureInfo.InvariantCulture));
                }
            }
        }
    }

    public static class Features
    {
        public static void GetHighLowFeatures(ulong features, out uint high, out uint low)
        {
            // The upper 32 bits go to high and the lower 32 bits to low: 0x0000000500000003 gives
            // high 5 and low 3.
            high = (uint)(features >> 32);
            low = (uint)(features & 0xFFFFFFFFul);
        }

        public static bool IsFeatureEnabled(ulong feature)
        {
            // True when any bit of the mask is set in the OEM's features, so a mask of several
            // bits needs only one of them to be set.
            return (Oem.Instance.WindowsOEMFeatures & feature) != 0;
        }
    }
}
