using System;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    // A class rather than a namespace: Program.cs names it as Interop.UUID from beside `using BrilaLix.hyperDroid.Common;`.
    public static class Interop
    {
        public static class UUID
        {
            // kept outside RegBasePath, so that removing the product's registry keeps the machine's GUID
            private const string GuidRegPath = @"Software\BrilaLixGuid";
            private static readonly object sLock = new object();

            public static void GetGuidAndMakeBackup(out Guid guid, out bool isNew)
            {
                lock (sLock)
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GuidRegPath))
                    {
                        isNew = !Guid.TryParse(key.GetValue("USER_GUID") as string, out guid);
                        if (isNew)
                        {
                            guid = Guid.NewGuid();
                            key.SetValue("USER_GUID", guid.ToString());
                        }
                    }
                }
            }
        }
    }
}
