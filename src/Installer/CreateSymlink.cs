/*
 * Makes the HKLM product key under the base path appear as one and the same key in both the 32-bit
 * and the 64-bit registry views. It first writes a random probe value through the 64-bit view and
 * reads it back through the 32-bit view. If the value matches, nothing is changed. Otherwise it
 * deletes the 32-bit copy and, through the advapi32 imports, re-creates it as a registry link key
 * whose target is the 64-bit key's native path.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.Installer
{
    class CreateSymlink
    {
        static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        const int REG_OPTION_CREATE_LINK = 0x2;
        /// <summary>
        /// All-access rights combined with the flag that selects the 32-bit registry view, so the
        /// link key is created on the 32-bit side.
        /// </summary>
        const int KEY_ALL_ACCESS_WOW64_32KEY = 0xF003F | 0x0200;
        const int REG_LINK = 6;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int RegCreateKeyEx(IntPtr hKey, string lpSubKey, int reserved, string lpClass, int dwOptions, int samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, IntPtr lpdwDisposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int RegSetValueEx(IntPtr hKey, string lpValueName, int reserved, int dwType, byte[] lpData, int cbData);

        [DllImport("advapi32.dll")]
        static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Makes Software\BrilaLix one key in the 64-bit and the 32-bit registry views
        /// </summary>
        public static bool SymlinkCreator()
        {
            try
            {
                using (RegistryKey key64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Strings.RegBasePath, true))
                using (RegistryKey view32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // A fresh GUID keeps a stale value left by an earlier run from producing a
                    // false match; the probe is deleted again before either outcome.
                    string probe = Guid.NewGuid().ToString();
                    key64.SetValue("SymlinkProbe", probe);
                    using (RegistryKey key32 = view32.OpenSubKey(Strings.RegBasePath))
                    {
                        bool sameKey = key32 != null && probe.Equals(key32.GetValue("SymlinkProbe"));
                        key64.DeleteValue("SymlinkProbe");
                        if (sameKey)
                        {
                            Logger.Info("both registry views show {0}, nothing to link", Strings.RegBasePath);
                            return true;
                        }
                    }

                    // The existing 32-bit key must be gone before it can be re-created as a link;
                    // the false argument means a missing key is not an error.
                    view32.DeleteSubKeyTree(Strings.RegBasePath, false);
                    IntPtr link;
                    if (RegCreateKeyEx(HKEY_LOCAL_MACHINE, Strings.RegBasePath, 0, null, REG_OPTION_CREATE_LINK, KEY_ALL_ACCESS_WOW64_32KEY, IntPtr.Zero, out link, IntPtr.Zero) != 0)
                    {
                        Logger.Error("could not create the registry link key {0}", Strings.RegBasePath);
                        return false;
                    }
                    // The link target uses the kernel path form \REGISTRY\MACHINE\... and is
                    // encoded as UTF-16 with no terminating null; its byte count is passed as the
                    // data size.
                    byte[] target = Encoding.Unicode.GetBytes(@"\REGISTRY\MACHINE\" + Strings.RegBasePath);
                    int err = RegSetValueEx(link, "SymbolicLinkValue", 0, REG_LINK, target, target.Length);
                    RegCloseKey(link);
                    Logger.Info("linking the 32-bit registry view to the 64-bit key returned {0}", err);
                    return err == 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("SymlinkCreator failed err:{0}", ex.ToString());
                return false;
            }
        }
    }
}
