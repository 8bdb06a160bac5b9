/*
 * Installs, starts and removes the emulator's Windows services and kernel drivers by running the
 * `sc` tool and querying `ServiceController`. It also writes the VM configuration files that the
 * "plus" engine needs. `InstallServices` is the entry point. It installs the hypervisor driver,
 * the Android service and the log rotator service. When `BstkDrv.sys` is present it also tries the
 * plus driver, service and config files, records "plus" or "legacy" in the engine registry, and
 * starts whichever engine that selects. Each install step first stops and deletes any earlier
 * copy. It then relaxes the new service's security descriptor for interactive users.
 * `UninstallBrilalixServices` and `CheckForBrilaLixServicesMarkForDeletion` handle removal and the
 * check for a pending delete.
 */
using BrilaLix.hyperDroid.Common;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.ServiceProcess;
using System.Xml;



namespace BrilaLix.hyperDroid.InstallerUtils
{
    /// <summary>
    /// Holds the service and driver names for one VM and the installer settings that the install
    /// steps read.
    /// </summary>
    class BrilalixServices
    {
        /// <summary>
        /// Legacy hypervisor driver name. `InstallGuestService` also uses it as the `depend=`
        /// target, so the Android service cannot start without the driver.
        /// </summary>
        string driverName = Strings.BstHypervisorDrvName;
        /// <summary>
        /// Computed once from `Strings.VMName` when the object is built. Later changes to `VMName`
        /// do not affect this instance.
        /// </summary>
        string guestServiceName = Strings.GetHDAndroidServiceName(Strings.VMName);
        string guestPlusServiceName = Strings.GetHDPlusAndroidServiceName(Strings.VMName);
        /// <summary>
        /// Read for `InstallDir`, `DataDir` and `IsPartialUpgrade`. The constructor does not check
        /// it for null.
        /// </summary>
        InstallerProperties installerProperties;

        public BrilalixServices(InstallerProperties installerProperties)
        {
            this.installerProperties = installerProperties;
        }

        /// <summary>
        /// Returns true when a service named `serviceName` (ignoring case) is in `services`. If
        /// `startService` is set, it returns true only when that service also starts. A failed
        /// start breaks out of the loop and returns false, so the caller reinstalls it. A missing
        /// name or any exception also gives false, and the caller then installs the service.
        /// </summary>
        private bool IsServiceAlreadyExists(ServiceController[] services, string serviceName, bool startService)
        {
            Logger.Info("Checking if service with name already exists {0} on user machine", serviceName);
            try
            {
                foreach (ServiceController sc in services)
                {
                    if (sc.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("service {0} already exists would skip service creation", serviceName);
                        if (startService)
                        {
                            if (!InstallerUtils.StartService(serviceName))
                                break;
                            else
                            {
                                Logger.Info("the service {0} started successfully", serviceName);
                                return true;
                            }
                        }
                        else
                        {
                            Logger.Info("Not starting service");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Caught exception in checking if service {0} is installed ex:{1}", serviceName, ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Returns 0 on success or a negative code naming the failed step. -6 means the driver file
        /// is missing or the driver install failed, -8 the Android service, -10 and -11 the log
        /// rotator install and start, -7 and -9 starting the legacy driver and service, and -33
        /// starting the plus service. Existing services are kept, except that the log rotator is
        /// started when it is found. The driver and services come from `installDir`.
        /// </summary>
        public int InstallServices()
        {
                string installDir = installerProperties.InstallDir;
                string dataDir = installerProperties.DataDir;
            Logger.Info("In InstallServicesAndCreateResources");
            // The service list and driver list are snapshots taken once and passed to every
            // existence check. A service installed later in this method will not appear in them.
            ServiceController[] services = ServiceController.GetServices();
            ServiceController[] drvServices = ServiceController.GetDevices();

            string drvDisplayName = Strings.BstHyperVisorDrvDisplayName;
            string drvFile;

            // Picks the hypervisor binary that matches the OS bitness. Only the chosen file is
            // checked to exist.
            if (Utils.IsOs64Bit())
            {
                Logger.Info("64 bit system");
                drvFile = System.IO.Path.Combine(installDir, "HD-Hypervisor-amd64.sys");
            }
            else
            {
                Logger.Info("32 bit system");
                drvFile = System.IO.Path.Combine(installDir, "HD-Hypervisor-x86.sys");
            }

            if (!File.Exists(drvFile))
            {
                Logger.Error(string.Format("No File : {0}", drvFile));
                return -6;
            }

            Logger.Info("the driver name is {0} and driverDisplayName is {1}", driverName, drvDisplayName);
            // Drivers are looked up in the device list from `GetDevices`, not the service list,
            // because kernel drivers are not returned by `GetServices`.
            if (!IsServiceAlreadyExists(drvServices, driverName, false))
            {
                Logger.Info("Installing Driver (Hypervisor)");
                if (!InstallDriver(driverName, drvFile, drvDisplayName))
                {
                    return -6;
                }
                Logger.Info("Successfully Installed Driver");
            }

            if (!IsServiceAlreadyExists(services, guestServiceName, false))
            {
                Logger.Info("Installing Android Service");
                if (!InstallGuestService(installDir))
                    return -8;
                Logger.Info("Successfully Installed android service");
            }

            string serviceName = Strings.BstLogRotatorServiceName;
            string exeFile = System.IO.Path.Combine(installDir, "HD-LogRotatorService.exe");
            string disp = Strings.BstLogRotatorServiceDisplayName;

            // Passing true starts the log rotator if it already exists. A newly installed one is
            // started explicitly below, since `InstallSimpleServiceInternal` creates it with
            // demand start.
            if (!IsServiceAlreadyExists(services, serviceName, true))
            {
                Logger.Info("Installing Log Rotator Service");
                if (!InstallServiceSimple(exeFile, serviceName, disp))
                {
                    return -10;
                }
                Logger.Info("Successfully Installed Log Rotator service");
                Logger.Info("Starting Logrotator Service");
                if (!InstallerUtils.StartService(serviceName))
                {
                    return -11;
                }
            }

            // The plus engine is only attempted when its driver file ships in the install
            // directory. An error string or an exception from `InstallPlusServices` is not fatal
            // here. Either one sets the engine to "legacy", and only an empty string selects
            // "plus".
            if (File.Exists(System.IO.Path.Combine(installDir, "BstkDrv.sys")))
            {
                string errStr = "";
                try
                {
                    errStr = InstallPlusServices(installDir, dataDir, services, drvServices);
                }
                catch (Exception ex)
                {
                    errStr = string.Format("Plus Error: {0}", ex.Message);
                    Logger.Error("Error in plus deployment production");
                }

                if (!errStr.Equals(""))
                {
                    Utils.SetEngineRegistry("legacy");
                }
                else
                    Utils.SetEngineRegistry("plus");
            }

            // The start branch follows `Strings.IsEngineLegacy()`. This method changes it only
            // through `SetEngineRegistry` above, when `BstkDrv.sys` exists. Otherwise the engine
            // choice already in place decides which driver and service are started.
            if (Strings.IsEngineLegacy())
            {
                Logger.Info("Starting Driver (Hypervisor)");
                if (!InstallerUtils.StartService(driverName))
                {
                    return -7;
                }
                Logger.Info("Successfully Started Driver");
                Logger.Info("Starting BstHdAndroid Service");
                if (!InstallerUtils.StartService(Strings.GetHDAndroidServiceName(Strings.VMName)))
                {
                    return -9;
                }
                Logger.Info("Successfully Started Service");
            }
            else
            {
                Logger.Info("Starting BstHdAndroidPlus Service");
                if (!InstallerUtils.StartService(Strings.GetHDPlusAndroidServiceName(Strings.VMName)))
                {
                    return -33;
                }
                Logger.Info("Successfully Started Service");
            }

            return 0;
        }

        private bool InstallVirtualBoxConfig(string dataDir)
        {
            Logger.Info("InstallVirtualBoxConfig()");

            string configFilePath = System.IO.Path.Combine(dataDir, "Manager");
            string baseSourcePath = System.IO.Path.Combine(dataDir, "Manager");
            string conf = System.IO.Path.Combine(baseSourcePath, "BstkGlobal.xml");
            string confIn = System.IO.Path.Combine(configFilePath, "BstkGlobal.xml.in");

            // Load BstkGlobal.xml.in file.
            string confInText = null;
            try
            {
                using (StreamReader sr = new StreamReader(confIn))
                {
                    confInText = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Cannot read '" + confIn + "': " + e);
                return false;
            }

            // Replace @@USER_DEFINED_DIR@@ with the data directory path.
            string confInTextProcessed = confInText.Replace("@@USER_DEFINED_DIR@@", SecurityElement.Escape(dataDir + "\\"));

            // Save BstkGlobal.xml.
            try
            {
                using (StreamWriter sw = new StreamWriter(conf))
                {
                    sw.Write(confInTextProcessed);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Cannot write '" + conf + "': " + e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds `Android.bstk.orig` from `Android.bstk.in` by replacing placeholders with escaped
        /// paths and the VM memory size, and for a partial upgrade adds a disk entry. It checks the
        /// text parses as XML, then copies the result over `Android.bstk`. Returns false on a read,
        /// insert or parse failure. An exception from the final copy is not caught here.
        /// </summary>
        public bool InstallVmConfig(string installDir, string dataDir)
        {
            Logger.Info("InstallVmConfig()");
            string androidDir = System.IO.Path.Combine(dataDir, "Android");
            string bstkFile = System.IO.Path.Combine(androidDir, "Android.bstk");
            string bstkFileOrig = System.IO.Path.Combine(androidDir, "Android.bstk.orig");
            string bstkFileIn = System.IO.Path.Combine(androidDir, "Android.bstk.in");

            // Load Android.bstk.in file.
            string bstkFileInText = null;
            try
            {
                using (StreamReader sr = new StreamReader(bstkFileIn))
                {
                    bstkFileInText = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logger.Info("Cannot read '" + bstkFileIn + "': " + e);
                return false;
            }

            // Replace @@HD_PLUS_DEVICES_DLL_PATH@@ with where the dll is installed.
            string bstkFileInTextProcessed = bstkFileInText.Replace("@@HD_PLUS_DEVICES_DLL_PATH@@", SecurityElement.Escape(Path.Combine(installDir, "HD-Plus-Devices.dll")));

            // Replace @@USER_DOCUMENTS_FOLDER@@ with current user's documents folder path.
            bstkFileInTextProcessed = bstkFileInTextProcessed.Replace("@@USER_DOCUMENTS_FOLDER@@", SecurityElement.Escape(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)));

            // Replace @@USER_PICTURES_FOLDER@@ with current user's pictures folder path.
            bstkFileInTextProcessed = bstkFileInTextProcessed.Replace("@@USER_PICTURES_FOLDER@@", SecurityElement.Escape(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures)));

            //Replace @@INPUT_MAPPER_FOLDER@@ with the input mapper folder path
            bstkFileInTextProcessed = bstkFileInTextProcessed.Replace("@@INPUT_MAPPER_FOLDER@@", SecurityElement.Escape(System.IO.Path.Combine(dataDir, @"UserData\InputMapper")));

            // Replace @@BST_SHARED_FOLDER@@ with the shared folder path
            bstkFileInTextProcessed = bstkFileInTextProcessed.Replace("@@BST_SHARED_FOLDER@@", SecurityElement.Escape(System.IO.Path.Combine(dataDir, @"UserData\SharedFolder")));

            //Replace @@BST_VM_MEMORY_SIZE@@ with the Android VM memory
            bstkFileInTextProcessed = bstkFileInTextProcessed.Replace("@@BST_VM_MEMORY_SIZE@@", SecurityElement.Escape(Utils.GetAndroidVMMemory().ToString()));

            try
            {
                // Worked example: with "<HardDisks>" (11 characters) at index 100, `startIndex` is
                // 100+11+1 = 112. With the last "</AttachedDevice>" (17 characters) at 500,
                // `endIndex` is 518. The +1 skips one character after each tag, so the new text
                // goes after it.
                if (installerProperties.IsPartialUpgrade)
                {
                    string startTag = "<HardDisks>";
                    string endTag = "</AttachedDevice>";

                    int startIndex = bstkFileInTextProcessed.IndexOf(startTag) + startTag.Length + 1;
                    int endIndex = bstkFileInTextProcessed.LastIndexOf(endTag) + endTag.Length + 1;

                    // Each fragment starts with a newline and tabs so that it lines up with the
                    // nearby XML. Both fragments use the same uuid, which links the attached
                    // device to the hard disk entry.
                    string partialParam1 = "\n" + "\t\t<HardDisk uuid=\"{26872de0-065d-403e-b019-fa04012faa87}\" location=\"Update.vdi\" format=\"VDI\" type=\"Normal\"/>";

                    string partialParam2 = "\n" + "\t\t<AttachedDevice type=\"HardDisk\" port=\"5\" device=\"0\">\n\t\t  <Image uuid=\"{26872de0-065d-403e-b019-fa04012faa87}\"/>\n\t\t</AttachedDevice>";

                    //add param2 first as we need to add it from the end so as to not vitiate endIndex
                    bstkFileInTextProcessed = bstkFileInTextProcessed.Insert(endIndex, partialParam2);
                    bstkFileInTextProcessed = bstkFileInTextProcessed.Insert(startIndex, partialParam1);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to insert strings in android.bstk file. Err : " + e.ToString());
                return false;
            }

            XmlDocument bstkXml;
            try
            {
                // Save Android.bstk.orig.
                bstkXml = new XmlDocument();
                // Parsing the text with `LoadXml` rejects malformed XML before any file is
                // written. `Save` writes the document as `XmlDocument` formats it, not the raw
                // text.
                bstkXml.LoadXml(bstkFileInTextProcessed);
                bstkXml.Save(bstkFileOrig);
            }
            catch (Exception e)
            {
                Logger.Info("Cannot write '" + bstkFile + "': " + e);
                return false;
            }

            // Save Android.bstk as the same as Android.bstk.orig.
            File.Copy(bstkFileOrig, bstkFile, overwrite: true);
            return true;
        }

        /// <summary>
        /// Recreates the plus Android service. It stops and deletes any old copy, ignoring errors,
        /// then runs `sc create` and widens the service's access rights. Returns false if `sc
        /// create` exits non-zero or an exception is thrown. The result of the `sdset` step is not
        /// checked.
        /// </summary>
        private bool InstallGuestPlusService(string installDir)
        {
            Logger.Info("InstallGuestPlusService start");
            try
            {
                string exeFile = System.IO.Path.Combine(installDir, "HD-Plus-Service.exe");
                string vmName = "Android";
                string displayName = Strings.AndroidPlusServiceDisplayName;
                // This local shadows the field, so the plus service depends on the plus driver and
                // not on the legacy hypervisor.
                string driverName = Strings.BstHDPlusDrvName;
                string load = "demand";

                try
                {
                    StopService(guestPlusServiceName);
                    UninstallService(guestPlusServiceName);
                }
                catch (Exception ex)
                {
                    Logger.Info("Ignore Error, when stopping and uninstalling android service ex : {0}", ex.ToString());
                }

                string cmdFile, cmdArgs;
                cmdFile = "sc";
                // `sc` needs a space after each "option=". The binPath puts the exe path in
                // escaped quotes, followed by the service name and VM name as arguments. For
                // example: binPath= "\"C:\App\HD-Plus-Service.exe\" <service> Android". Argument
                // {6} is the start type "demand".
                cmdArgs = String.Format(@"create {0}" +
                                        @"   binPath= ""\""{1}\"" {2} {3}""" +
                                        @"   type= own" +
                                        @"   start= {6}" +
                                        @"   DisplayName= ""{4}""" +
                                        @"   depend= ""{5}""" ,
                                        guestPlusServiceName, exeFile, guestPlusServiceName, vmName, displayName, driverName, load);

                if (InstallerUtils.RunCmd(cmdFile, cmdArgs).ExitCode != 0)
                    return false;

                cmdArgs = String.Format(@"sdshow {0}", guestPlusServiceName);
                InstallerUtils.CmdRes res = InstallerUtils.RunCmd(cmdFile, cmdArgs);

                // `sdshow` prints the SDDL string. `Trim` removes its line breaks so that `sdset`
                // gets one argument. The replace puts RP, WP, DT and DC rights in front of ";;;IU"
                // in each such ACE, which gives interactive users start, stop, pause and config
                // rights.
                String svcstr = res.StdOut.Trim().Replace(";;;IU", "RPWPDTDC;;;IU");
                cmdArgs = String.Format(@"sdset {0} ""{1}""", guestPlusServiceName, svcstr);
                InstallerUtils.RunCmd(cmdFile, cmdArgs);
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Sets up the plus engine and returns an empty string on success. Otherwise it returns a
        /// short error message, which makes `InstallServices` choose the legacy engine. The steps
        /// run in order: driver, service, global config, VM config. The first failure stops the
        /// rest.
        /// </summary>
        private string InstallPlusServices(string installDir, string dataDir, ServiceController[] services, ServiceController[] drvServices)
        {
            Logger.Info("In InstallPlusServices");

            // Plus driver names, separate from the legacy hypervisor `driverName` field.
            string driverName = Strings.BstHDPlusDrvName;
            string driverDisplayName = Strings.BstHDPlusDrvDisplayName;
            string driverLocation = System.IO.Path.Combine(installDir, "BstkDrv.sys");

            if (!File.Exists(driverLocation))
            {
                Logger.Error(string.Format("No File : {0}", driverLocation));
                Logger.Info("Ignoring this case as will switch to hd build");
                return "No Plus Driver File Exist";
            }

            Logger.Info("the driver name is {0} and driverDisplayName is {1}", driverLocation, driverDisplayName);
            // An existing plus driver or plus service is kept as it is. The two config files below
            // are rewritten on every call.
            if (!IsServiceAlreadyExists(drvServices, driverName, false))
            {
                Logger.Info("Installing Driver (HD Plus)");
                if (!InstallDriver(driverName, driverLocation, driverDisplayName))
                {
                    Logger.Info("Ignoring plus driver install error as will switch to hd build");
                    return "Failed to install hd plus driver.";
                }
            }
            Logger.Info("Successfully Installed Driver");
            Logger.Info("Checking Android Plus Service");

            if (!IsServiceAlreadyExists(services, guestPlusServiceName, false))
            {
                Logger.Info("Installing Android Plus Service");
                if (!InstallGuestPlusService(installDir))
                {
                    Logger.Info("Ignoring plus service install error as will switch to hd build");
                    return "Failed to install hd plus android service.";
                }
                Logger.Info("Successfully Installed and started android service");
            }

                Logger.Info("Installing BstkGlobalXmlConfig");
                if (!InstallVirtualBoxConfig(dataDir))
                {
                    Logger.Info("Ignoring BstGlobalXml configuration error as will switch to hd build");
                    return "Failed to install BstGlobalXmlConfig";
                }

                Logger.Info("Installing VMConfig");
                if (!InstallVmConfig(installDir, dataDir))
                {
                    Logger.Info("Ignoring android.bstk configuration error as will switch to hd build");
                    return "Failed to install VMConfig";
                }
            return "";
        }

        /// <summary>
        /// Installs a plain service, as used for the log rotator. Any previous copy is stopped and
        /// deleted first, with errors ignored. After `sc create` it applies the same
        /// interactive-user rights change as the other installers. Returns false if creation fails
        /// or the SDDL step throws an exception.
        /// </summary>
        private bool InstallServiceSimple(string exeName, string serviceName, string displayName)
        {
            Logger.Info("Installing simple service with exeName {0} serviceName {1} and displayName {2}", exeName, serviceName, displayName);
            try
            {
                StopService(serviceName);
                UninstallService(serviceName);
            }
            catch (Exception ex)
            {
                Logger.Info("Ignore Error, when stopping and uninstalling {0} service ex : {1}", serviceName, ex.ToString());
            }
            if (!InstallSimpleServiceInternal(serviceName, exeName, displayName))
            {
                return false;
            }
            try
            {
                string cmdFile, cmdArgs;
                cmdFile = "sc";
                cmdArgs = String.Format(@"sdshow {0}", serviceName);

                InstallerUtils.CmdRes res = InstallerUtils.RunCmd(cmdFile, cmdArgs);

                String sds = res.StdOut.Trim().Replace(";;;IU", "RPWPDTDC;;;IU");
                cmdArgs = String.Format(@"sdset {0} ""{1}""", serviceName, sds);

                InstallerUtils.RunCmd(cmdFile, cmdArgs);
                 
                Logger.Info("returning true from install simple service for {0}", serviceName);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("got exception in installing simple service {0} .. err: {1}", serviceName, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Runs `sc create` for a user-mode service with demand start and no dependencies. Success
        /// means `sc` exited with 0. Unlike the Android services, `exec` is only wrapped in quotes,
        /// with no extra arguments.
        /// </summary>
        bool InstallSimpleServiceInternal(string name, string exec, string disp)
        {
            try
            {
                string cmdFile, cmdArgs;

                cmdFile = "sc";
                cmdArgs = String.Format(@"create {0}" +
                                        @"   binPath= ""{1}""" +
                                        @"   type= own" +
                                        @"   start= demand" +
                                        @"   DisplayName= ""{2}""",
                                        name, exec, disp);

                return InstallerUtils.RunCmd(cmdFile, cmdArgs).ExitCode == 0;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err : {0}", ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Legacy version of `InstallGuestPlusService`. It runs `HD-Service.exe` with the service
        /// and VM names, and declares a dependency on the hypervisor `driverName` field, so that
        /// driver must already be installed.
        /// </summary>
        private bool InstallGuestService(string installDir)
        {
            Logger.Info("InstallGuestService start");
            try
            {
                string exeFile = System.IO.Path.Combine(installDir, "HD-Service.exe");
                string vmName = "Android";
                string displayName = Strings.AndroidServiceDisplayName;
                string load = "demand";

                try
                {
                    StopService(guestServiceName);
                    UninstallService(guestServiceName);
                }
                catch (Exception ex)
                {
                    Logger.Info("Ignore Error, when stopping and uninstalling android service ex : {0}", ex.ToString());
                }

                string cmdFile, cmdArgs;

                cmdFile = "sc";
                cmdArgs = String.Format(@"create {0}" +
                                        @"   binPath= ""\""{1}\"" {2} {3}""" +
                                        @"   type= own" +
                                        @"   start= {6}" +
                                        @"   DisplayName= ""{4}""" +
                                        @"   depend= ""{5}""",
                                        guestServiceName, exeFile, guestServiceName, vmName, displayName, driverName, load);

                if (InstallerUtils.RunCmd(cmdFile, cmdArgs).ExitCode != 0)
                    return false;

                cmdArgs = String.Format(@"sdshow {0}", guestServiceName);
                InstallerUtils.CmdRes res = InstallerUtils.RunCmd(cmdFile, cmdArgs);

                String svcstr = res.StdOut.Trim().Replace(";;;IU", "RPWPDTDC;;;IU");
                cmdArgs = String.Format(@"sdset {0} ""{1}""", guestServiceName, svcstr);

                InstallerUtils.RunCmd(cmdFile, cmdArgs);

                return true;
            }
            catch (Exception ex)        
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Reinstalls a kernel driver. It stops and deletes any old copy, creates a new one, then
        /// applies the same interactive-user SDDL change. Returns false if creation fails or an
        /// exception is thrown. The result of `sdset` is ignored.
        /// </summary>
        private bool InstallDriver(string driverName, string driverPath, string driverDisplayName)
        {
            Logger.Info("Install Driver start");
            try
            {

                try
                {
                    StopService(driverName);
                    UninstallService(driverName);
                }
                catch (Exception ex)
                {
                    Logger.Info("Ignore Error, when stopping and uninstalling driver ex : {0}", ex.ToString());
                }

                if (InstallDriverInternal(driverName, driverPath, driverDisplayName))
                {
                    string cmdFile, cmdArgs;

                    cmdFile = "sc";
                    cmdArgs = String.Format(@"sdshow {0}", driverName);

                    InstallerUtils.CmdRes res = InstallerUtils.RunCmd(cmdFile, cmdArgs);

                    String sds = res.StdOut.Trim().Replace(";;;IU", "RPWPDTDC;;;IU");
                    cmdArgs = String.Format(@"sdset {0} ""{1}""", driverName, sds);

                    InstallerUtils.RunCmd(cmdFile, cmdArgs);
                    return true;
                }
                else
                    return false;
                }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Like `InstallSimpleServiceInternal`, but with "type= kernel", so `binPath` points to a
        /// `.sys` file loaded as a driver. It uses demand start, which is why `InstallServices`
        /// starts the hypervisor explicitly.
        /// </summary>
        static bool InstallDriverInternal(string name, string path, string disp)
        {
            try
            {
                string cmdFile, cmdArgs;

                cmdFile = "sc";
                cmdArgs = String.Format(@"create {0}" +
                                        @"   binPath= ""{1}""" +
                                        @"   type= kernel" +
                                        @"   start= demand" +
                                        @"   DisplayName= ""{2}""",
                                        name, path, disp);

                return InstallerUtils.RunCmd(cmdFile, cmdArgs).ExitCode == 0;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Stops and deletes each legacy, plus and log rotator component, and the old updater. Each
        /// call swallows its own errors, so one missing service does not stop the rest. Within each
        /// engine the Android service goes before the driver it depends on. The COM server is
        /// killed before the plus components are removed.
        /// </summary>
        public void UninstallBrilalixServices()
        {
            Logger.Info("UninstallBrilalixServices Start");
            // stop and remove services

            string serviceName = Strings.BstLogRotatorServiceName;
            Logger.Info("Uninstalling {0}", serviceName);
            StopAndUninstallService(serviceName);

            string oldBstUpdaterServiceName = Strings.OldBstUpdaterServiceName;
            Logger.Info("Uninstalling {0}", oldBstUpdaterServiceName);
            StopAndUninstallService(oldBstUpdaterServiceName);

            string hostGuestCommServiceName = Strings.GetHDAndroidServiceName(Strings.VMName);
            Logger.Info("Uninstalling {0}", hostGuestCommServiceName);
            StopAndUninstallService(hostGuestCommServiceName);

            string hypervisorDrvName = Strings.BstHypervisorDrvName;
            Logger.Info("Uninstalling {0}", hypervisorDrvName);
            StopAndUninstallService(hypervisorDrvName);
            try
            {
                InstallerUtils.KillComServer();
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception when kill com server , ex: {0}", ex.ToString());
            }
            string guestPlusCommServiceName = Strings.GetHDPlusAndroidServiceName(Strings.VMName);
            Logger.Info("Uninstalling {0}", guestPlusCommServiceName);
            StopAndUninstallService(guestPlusCommServiceName);

            string hdPlusHypervisorDriverName = Strings.BstHDPlusDrvName;
            Logger.Info("Uninstalling {0}", hdPlusHypervisorDriverName);
            StopAndUninstallService(hdPlusHypervisorDriverName);

            
            
            Logger.Info("UninstallBrilalixServices End");
        }

        /// <summary>
        /// Runs stop then delete, and logs and ignores any exception. An exception from
        /// `StopService` (for example when the service does not exist) skips the delete for that
        /// name.
        /// </summary>
        void StopAndUninstallService(string serviceName)
        {
            Logger.Info("Uninstalling service {0}", serviceName);
            try
            {
                StopService(serviceName);
                UninstallService(serviceName);
            }
            catch (Exception ex)
            {
                Logger.Info("Ignoring exception when uninstalling service {0} ex : {1}", serviceName, ex.ToString());
            }
        }

        /// <summary>
        /// Waits up to 30 seconds for the service to reach Stopped. A timeout or error while
        /// stopping a running service is logged and swallowed. In the already-stopped or
        /// stop-pending branch, a timeout or an unknown name reaches the caller, because `Status`
        /// and `WaitForStatus` are outside any try there.
        /// </summary>
        void StopService(string serviceName)
        {
            Logger.Info("StopService start for service {0}", serviceName);
            ServiceController sc = new ServiceController(serviceName);
            if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
            {
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                Logger.Info("Service {0} already stopped", serviceName);
                Logger.Info("StopService end");
                return;
            }
            else
            {
                try
                {
                    Logger.Info("Service is running , stoping the service {0} now", serviceName);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    Logger.Info("Service stopped successfully");
                    Logger.Info("StopService end");
                }
                catch (Exception ex)
                {
                    Logger.Error("got exception when stopping service {0} err:{1}", serviceName, ex.ToString());
                    Logger.Info("StopService end");
                }
            }
        }

        /// <summary>
        /// Runs `sc delete` and ignores its exit code. If the service still has open handles,
        /// Windows only marks it for deletion, which `CheckIfServiceHasBeenMarkedForDeletion`
        /// detects.
        /// </summary>
        void UninstallService(string name)
        {
            string cmdFile, cmdArgs;

            cmdFile = "sc";
            cmdArgs = String.Format(@"delete {0}", name);

            InstallerUtils.RunCmd(cmdFile, cmdArgs);
        }

        /// <summary>
        /// Returns -30 as soon as any of four names (legacy driver, plus driver, Android service,
        /// log rotator) has `DeleteFlag` = 1, checked in that order. Otherwise it returns 0. It
        /// checks `Strings.AndroidServiceName` rather than the VM-derived service name.
        /// </summary>
        public static int CheckForBrilaLixServicesMarkForDeletion()
        {
            Logger.Info("CheckForBrilaLixServicesMarkForDeletion start");
            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstHypervisorDrvName))
            {
                return -30;
            }

            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstHDPlusDrvName))
            {
                return -30;
            }

            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.AndroidServiceName))
            {
                return -30;
            }

            if (CheckIfServiceHasBeenMarkedForDeletion(Strings.BstLogRotatorServiceName))
            {
                return -30;
            }
            Logger.Info("CheckForBrilaLixServicesMarkForDeletion end");
            return 0;
        }
        //finds registry path made my sc delete to mark that the particular service has been marked for deletion
        //start should fail if key is found otherwise success
        private static bool CheckIfServiceHasBeenMarkedForDeletion(string serviceName)
        {
            try
            {
                Logger.Info("checking for marked for deletion flag in service {0}", serviceName);
                // Relative to `HKEY_LOCAL_MACHINE`. `Path.Combine` adds the backslash that
                // separates the service name. For example, a service "X" gives
                // "system\CurrentControlSet\services\X".
                string guestServiceRegPath = @"system" + @"\CurrentControlSet" + @"\services";

                String fullRegPath = Path.Combine(guestServiceRegPath, serviceName);

                object value;
                using (RegistryKey rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(fullRegPath))
                {
                    // If the key is gone, `rkey` is null and this throws. If the value is missing,
                    // the `(int)` cast below throws. Both reach the catch and return false, which
                    // is the normal result for a fully deleted service.
                    value = rkey.GetValue("DeleteFlag");
                }
                if ((int)value == 1)
                {
                    Logger.Info("the  service {0} has been marked for deletion, returning", serviceName);
                    return true;
                }

            }
            catch (Exception e)
            {
                Logger.Info("Ignore Exception, trying to check DeleteFlag for service which tells if service is marked for deletion, will get exception if service cleanly deleted , ex:{0}", e.ToString());
                return false;
            }
            return false;
        }

    }
}
