// Stand-in for Windows' sc.exe, the service manager's command line: create, sdshow, sdset and delete, on the key
// HKLM\SYSTEM\CurrentControlSet\Services\NAME of Mono's registry that the System.ServiceProcess stand-in
// (stubs/System.ServiceProcess) reads. A new service is stopped; one whose DeleteFlag is set is not deleted again.
using System;
using Microsoft.Win32;

static class Sc
{
    const string ServicesPath = @"SYSTEM\CurrentControlSet\Services";
    const int ServiceExists = 1073;
    const int ServiceDoesNotExist = 1060;
    const int ServiceMarkedForDelete = 1072;
    const int Stopped = 1;
    // the security descriptor Windows gives a new service
    const string DefaultSddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";
    static readonly string[] StartTypes = { "boot", "system", "auto", "demand", "disabled" };

    // sc create NAME binPath= PATH type= kernel|own start= demand DisplayName= NAME [depend= A/B]
    // sc sdshow NAME | sc sdset NAME SDDL | sc delete NAME
    static int Main(string[] args)
    {
        string path = ServicesPath + @"\" + args[1];
        using (RegistryKey service = Registry.LocalMachine.OpenSubKey(path, true))
        {
            if (args[0] == "create")
            {
                if (service != null)
                {
                    Console.WriteLine("[SC] CreateService FAILED {0}: The specified service already exists.", ServiceExists);
                    return ServiceExists;
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                {
                    for (int i = 2; i + 1 < args.Length; i += 2)
                    {
                        string value = args[i + 1];
                        switch (args[i].TrimEnd('=').ToLowerInvariant())
                        {
                            case "binpath": key.SetValue("ImagePath", value); break;
                            case "type": key.SetValue("Type", value == "kernel" ? 1 : 16); break;
                            case "start": key.SetValue("Start", Array.IndexOf(StartTypes, value)); break;
                            case "displayname": key.SetValue("DisplayName", value); break;
                            case "depend": key.SetValue("DependOnService", value.Split('/'), RegistryValueKind.MultiString); break;
                        }
                    }
                    key.SetValue("State", Stopped);
                    key.SetValue("Security", DefaultSddl);
                }
                Console.WriteLine("[SC] CreateService SUCCESS");
                return 0;
            }
            if (service == null)
            {
                Console.WriteLine("[SC] OpenService FAILED {0}: The specified service does not exist as an installed service.", ServiceDoesNotExist);
                return ServiceDoesNotExist;
            }
            switch (args[0])
            {
                case "sdshow":
                    Console.WriteLine(service.GetValue("Security"));
                    break;
                case "sdset":
                    service.SetValue("Security", args[2]);
                    Console.WriteLine("[SC] SetServiceObjectSecurity SUCCESS");
                    break;
                case "delete":
                    if (1.Equals(service.GetValue("DeleteFlag")))
                    {
                        Console.WriteLine("[SC] DeleteService FAILED {0}: The specified service has been marked for deletion.", ServiceMarkedForDelete);
                        return ServiceMarkedForDelete;
                    }
                    Registry.LocalMachine.DeleteSubKeyTree(path);
                    Console.WriteLine("[SC] DeleteService SUCCESS");
                    break;
            }
        }
        return 0;
    }
}
