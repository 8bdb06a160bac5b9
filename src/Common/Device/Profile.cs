using System.Management;

namespace BrilaLix.hyperDroid.Device
{
    public static class Profile
    {
        // the first value that the WMI query returns ("" when none); throws where there is no WMI
        public static string GetSysInfo(string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    foreach (PropertyData prop in obj.Properties)
                    {
                        return prop.Value == null ? "" : prop.Value.ToString();
                    }
                }
            }
            return "";
        }
    }
}
