/*
 * Registers as an installer class that the install framework runs. On install it writes a
 * machine.xml holding an OS serial number into a config folder beside the assembly, and it records
 * the assembly's directory in the registry. On uninstall it deletes libraries listed in a history
 * file, the per-user content folders, the scheduled index tasks and the registry subtree. Every
 * step swallows its own exceptions, so a failing step never aborts setup or removal and later
 * steps still run. The uninstall order matters: libraries are found through config\libhistory.xml,
 * which the content cleanup deletes afterwards.
 */
using System;
using System.Reflection;
using System.Management;
using Microsoft.Win32;

namespace Synopsis.Install
{
    /// <summary>
    /// RunInstaller(true) is what lets installer tooling discover and invoke this class.
    /// </summary>
    [System.ComponentModel.RunInstallerAttribute(true)]
    public class InstallHelper : System.Configuration.Install.Installer
    {
        public InstallHelper()
        {
        }
        /// <summary>
        /// The base install runs first; the two custom steps follow and cannot make the install
        /// fail because both catch everything.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            setMachineConfig();
            setInstallRegistryKey();
        }
        // setzt den den entsprechende installpath im Registry:
        private void setInstallRegistryKey()
        {
            try
            {
                // The installpath value is the directory holding this assembly, not the assembly
                // file itself.
                string appPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Opening Software with write access is required for CreateSubKey, which opens the
                // nested key if it exists or creates every missing level.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software", true))
                using (RegistryKey mbKey = key.CreateSubKey("CALRAREX\\Enterprise Search 1.5"))
                {
                    mbKey.SetValue("installpath", appPath);
                }
            }
            catch (Exception)
            {
                // try not to throw an exception
            }
        }
        // löscht installpath:
        private void removeInstallRegistryKey()
        {
            try
            {
                // DeleteSubKeyTree throws when the subtree is absent, so each hive gets its own
                // try and a missing machine-wide key does not stop the per-user cleanup below.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software", true))
                {
                    // Removes the whole CALRAREX tree, not only the installpath value written on
                    // install.
                    key.DeleteSubKeyTree("CALRAREX");
                }
            }
            catch (Exception)
            {
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software", true))
                {
                    key.DeleteSubKeyTree("CALRAREX");
                }
            }
            catch (Exception)
            {
            }
        }
        // erstellt machine.xml:
        private void setMachineConfig()
        {
            try
            {
                Synopsis.Globals.MachineConfig conf = new Synopsis.Globals.MachineConfig();
                // Only the first WMI object's value is used; null comes back when the query fails
                // or yields nothing.
                string serialNumber = getWMI("Win32_OperatingSystem", "SerialNumber");
                // A fallback GUID string (36 characters in 8-4-4-4-12 hex groups) keeps osSerial
                // non-empty.
                if (serialNumber == null || serialNumber == String.Empty)
                {
                    // generiere Serial Number
                    serialNumber = Guid.NewGuid().ToString();
                }
                conf.osSerial = serialNumber;
                // Writes into config\ next to the assembly, the same file that deleteContent
                // removes on uninstall.
                Synopsis.Globals.SerializerUtils.serializeXml(conf, filePathMachineConfig());
            }
            catch (Exception)
            {
            }
        }
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            // deleteLibs must run before deleteContent because it reads the history file from the
            // config folder that deleteContent deletes; registry removal comes last.
            deleteLibs();
            deleteContent();
            deleteScheduledTasks();
            removeInstallRegistryKey();
        }
        private void deleteLibs()
        {
            try
            {
                // Null means there is no history file, so nothing is deleted.
                System.Collections.ArrayList libs = getInstalledLibPaths();
                if (libs != null && libs.Count > 0)
                {
                    foreach (string path in libs)
                    {
                        // Only listed directories that contain libconfig.xml are removed; any
                        // other listed path is left in place.
                        if (System.IO.File.Exists(System.IO.Path.Combine(path, "libconfig.xml")))
                        {
                            // dies scheint eine Bibliothek zu sein, die von einer Indexierung, die nach dem Cleanup
                            // stattgefunden hat erzeugt wurde, löschen
                            deleteDirNoErr(path);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        private System.Collections.ArrayList getInstalledLibPaths()
        {
            string fileLibHistory = System.IO.Path.Combine(pathLocalAppData(), "config\\libhistory.xml");
            if (System.IO.File.Exists(fileLibHistory))
            {
                System.Xml.XmlDocument history = new System.Xml.XmlDocument();
                history.Load(fileLibHistory);
                System.Collections.ArrayList paths = new System.Collections.ArrayList();
                getPaths(history, paths);
                return paths;
            }
            return null;
        }
        /// <summary>
        /// Walks the XML tree depth-first and collects the text of every element named persistpath
        /// in any letter case. For
        /// &lt;lib&gt;&lt;persistPath&gt;D:\idx&lt;/persistPath&gt;&lt;/lib&gt; it adds "D:\idx"
        /// and does not descend further into that element. Text nodes are named "#text", so they
        /// never match.
        /// </summary>
        private void getPaths(System.Xml.XmlNode node, System.Collections.ArrayList res)
        {
            if (node.Name.ToLower() == "persistpath") // persistPath
                res.Add(node.InnerText);
            else
            {
                if (node.HasChildNodes)
                {
                    foreach (System.Xml.XmlNode child in node.ChildNodes)
                    {
                        getPaths(child, res);
                    }
                }
            }
        }
        private void deleteContent()
        {
            try
            {
                string path = pathLocalAppData();
                // Each folder goes through deleteDirNoErr separately, so a missing or locked
                // folder does not stop the others.
                deleteDirNoErr(System.IO.Path.Combine(path, "display\\"));
                deleteDirNoErr(System.IO.Path.Combine(path, "config\\"));
                deleteDirNoErr(System.IO.Path.Combine(path, "temp\\"));
                deleteDirNoErr(System.IO.Path.Combine(path, "Logging\\"));
                deleteDirNoErr(System.IO.Path.Combine(path, "Launch\\"));
                // Removes the config folder beside the assembly, normally taking machine.xml with
                // it; the separate file delete below still runs if this folder removal failed.
                deleteDirNoErr(pathMachineConfg());
            }
            catch (Exception)
            {
            }
            try
            {
                System.IO.File.Delete(filePathMachineConfig());
            }
            catch (Exception)
            {
            }
        }
        private static void deleteDirNoErr(string dir)
        {
            try
            {
                // Recursive delete; any error, including a missing directory, is ignored.
                System.IO.Directory.Delete(dir, true);
            }
            catch (Exception) { }
        }
        private static string pathLocalAppData()
        {
            // Despite the method name, this resolves the roaming ApplicationData folder of the
            // user running the uninstall, then appends a fixed subfolder.
            string pathLocalAppData = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            return System.IO.Path.Combine(pathLocalAppData, "calrarex enterprise search\\");
        }
        private static string filePathMachineConfig()
        {
            return System.IO.Path.Combine(pathMachineConfg(), "machine.xml");
        }
        private static string pathMachineConfg()
        {
            // Same base directory as the registry installpath value written on install.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "config\\");
        }
        private static void deleteScheduledTasks()
        {
            try
            {
                // Every deleteTask call sits in its own try, so one failing task removal does not
                // skip the rest; the first call differs from the second only in its boolean
                // argument.
                Synopsis.Config.TaskScheduler.IndexScheduler scheduler = new Synopsis.Config.TaskScheduler.IndexScheduler();
                try
                {
                    scheduler.deleteTask(true, Synopsis.Globals.LocationType.FILESYSTEM);
                }
                catch (Exception) { }
                try
                {
                    scheduler.deleteTask(false, Synopsis.Globals.LocationType.FILESYSTEM);
                }
                catch (Exception) { }
                try
                {
                    scheduler.deleteTask(false, Synopsis.Globals.LocationType.WEB);
                }
                catch (Exception) { }
                try
                {
                    scheduler.deleteTask(false, Synopsis.Globals.LocationType.Email);
                }
                catch (Exception) { }
                scheduler = null;
            }
            catch (Exception)
            {
                // can be that this plattform is not supported - ignore
            }
        }
        /// <summary>
        /// Queries every instance of the given WMI class in the local root\cimv2 namespace and
        /// returns the named property of the first instance as a string. A missing property or a
        /// null value throws inside the try and ends as null, the same as an empty result.
        /// </summary>
        private string getWMI(string space, string val)
        {
            try
            {
                ConnectionOptions options = new ConnectionOptions();
                ManagementScope scope = new ManagementScope(@"\\localhost\root\cimv2", options);
                ObjectQuery query = new ObjectQuery("SELECT * FROM " + space);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject result in results)
                    {
                        // Disposing inside the loop releases the object even though the method
                        // returns on the first iteration.
                        using (result)
                        {
                            return result[val].ToString();
                        }
                    }
                    return null;
                }
            }
            catch (Exception)
            {
                // ignore
                return null;
            }
        }

    }
}
