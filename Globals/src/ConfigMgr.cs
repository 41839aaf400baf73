/*
 * Holds the application's process-wide configuration in static state and exposes it as static
 * methods. It loads the per-user XML settings from the roaming application-data folder and builds
 * the folder and file paths under that folder and under the executable's folder. It also records
 * first-run and trial-expiry state, validates and stores a licence key in the registry, and keeps
 * the list of active libraries with their per-library configs and history. init is meant to run
 * first: it loads the user config and sets execAssemblyPath, and the path helpers and the methods
 * that read mainUserConfig directly depend on both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Specialized;
using Microsoft.Win32;

namespace Synopsis.Globals
{	
	public class ConfigMgr
	{
        /// <summary>
        /// Null until forceUpdateUserConfig or checkUpdateUserConfig runs. A successful reload
        /// replaces the whole object.
        /// </summary>
        private static UserConfig mainUserConfig = null;
        /// <summary>
        /// Set only by setExecAssembly. pathIcons, pathMachineConfig and pathUserFiles combine onto
        /// it, so it must be set before they are called.
        /// </summary>
        private static string execAssemblyPath = null;        
        /// <summary>
        /// Replaced by each ensureMachineConfig call, which re-reads the machine XML every time.
        /// </summary>
        private static MachineConfig machineConfig = null;
        /// <summary>
        /// Write time of the user config file captured by setUserConfigCheckpoint. It stays the
        /// default DateTime until the first checkpoint.
        /// </summary>
        private static DateTime lastChangeUserConfig;
        /// <summary>
        /// Derived from whether the first-run marker file is absent, and updated only after the
        /// user config loads successfully.
        /// </summary>
        private static bool myIsFirstRun = false;
        /// <summary>
        /// Staging list filled by markNewActiveLib and consumed by commitMarkedLibs. Null or empty
        /// means nothing is staged.
        /// </summary>
        private static ArrayList markedActiveLibs = null;

        public ConfigMgr()
		{			
		}
        
        /// <summary>
        /// Starts patcher.exe from the program folder, resolving that folder first if it is
        /// unknown. Errors from Process.Start, such as a missing file, are logged and not rethrown.
        /// </summary>
        public static void launchPatcher()
        {
            try
            {
                if (execAssemblyPath == null)
                    setExecAssembly();
                string pathPatcher = Path.Combine(execAssemblyPath, "patcher.exe");
                Process.Start(pathPatcher);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not launch patcher",e);
            }
        }
        public static Version CurrentAssemblyVersion
        {
            get
            {
                try 
                {
                    return Assembly.GetExecutingAssembly().GetName().Version;
                }
                catch (System.Exception e)
                {
                    Logging.errMsg("could not get version",e);
                    return new System.Version(0,0,0,0);
                }                      

            }
        }

        /// <summary>
        /// Copies the userfiles folder shipped beside the executable into the per-user
        /// application-data folder. setExecAssembly runs first because pathUserFiles combines onto
        /// execAssemblyPath.
        /// </summary>
        public static void copyUserFiles()
        {
            setExecAssembly();
            string sourceDir = pathUserFiles();
            string targetDir = pathLocalAppData();
            if (!FileUtils.copyDirectory(sourceDir,targetDir,true))
                Logging.errMsg("could not copy successfully",null);
        }

        /// <summary>
        /// Loads the user config, records the assembly path, then picks the logger:
        /// ClientLoggerDeploy when logToHd is false, ClientLogger otherwise. If the config cannot
        /// be loaded or first-run state cannot be determined, it returns false before any logger is
        /// set.
        /// </summary>
        public static bool init()
        {
            if (!forceUpdateUserConfig())
                return false;
            setExecAssembly();
            if (mainUserConfig != null &&  !mainUserConfig.logToHd)
                Logging.setLogger(new ClientLoggerDeploy());
            else
                Logging.setLogger(new ClientLogger());            
            return true;            
        }
        private static void setExecAssembly()
        {
            execAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        /// <summary>
        /// Lazily loads the config on first use. A default UserConfig is assigned before loading,
        /// so if the file cannot be read the default instance stays in place and callers see
        /// default values rather than null.
        /// </summary>
        private static void checkUpdateUserConfig()
        {
            if (mainUserConfig == null)
            {
                mainUserConfig = new UserConfig();
                forceUpdateUserConfig();
            }
        }

        /// <summary>
        /// Deserializes userconfig.xml. On a null result the previous config is kept and false is
        /// returned. The first-run flag is refreshed only after a successful load.
        /// </summary>
        public static bool forceUpdateUserConfig()
        {
            UserConfig temp = (UserConfig)SerializerUtils.deserializeXml(ConfigMgr.filePathConfigUser(),typeof(UserConfig));
            if (temp == null)
            {
                Logging.errMsg("could not load config user",null);
                return false;
            }            
            mainUserConfig = temp;
            Logging.infoMsg("mainuserconfig loaded successfully",null);
            try
            {
                myIsFirstRun = !File.Exists(filePathFirstRunDone());
            }
             catch (Exception e)
            {
                Logging.errMsg("could not determine first run",e);
                return false;
            }
            return true;
        }

        public static bool isFirstRun()
        {
            return myIsFirstRun;
        }
        /// <summary>
        /// A library may be indexed when its config carries no osSerial (null or empty), or when
        /// that value equals the machine config's osSerial. A missing or unreadable config gives
        /// false. Example: lib osSerial "abc" with no machine config gives getOsSerial() == "", so
        /// the result is false.
        /// </summary>
        public static bool isAllowedIndex(string libPath)
        {
            LibConfig temp;
            try
            {
                temp = ConfigMgr.getLibConfig(libPath);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not read lib config",e);
                return false;
            }
            if (temp != null)
            {
                if (temp.osSerial == String.Empty || temp.osSerial == null)
                    return true;
                else
                    return (temp.osSerial == ConfigMgr.getOsSerial());
            }
            else return false;            
        }

        /// <summary>
        /// Any exception, including one caused by no config being loaded, is logged and swallowed.
        /// The persistUserConfig result is ignored, so the caller gets no signal of failure.
        /// </summary>
        public static void setUserEmail(String email)
        { 
            try 
            {
             mainUserConfig.userEmail = email;   
             persistUserConfig();
            }
            catch (Exception e)
            {
             Logging.errMsg("severe err in set user email adr",e);
            }              
        }

        /// <summary>
        /// Returns an empty string when no config is loaded, instead of null.
        /// </summary>
        public static String getUserEmail()
        {
            if (mainUserConfig == null)
                return String.Empty;
            return mainUserConfig.userEmail;
        }



        /// <summary>
        /// On first run, it records the trial expiry in the registry and then creates the empty
        /// marker file. myIsFirstRun is not cleared here, so isFirstRun stays true until the next
        /// forceUpdateUserConfig. Returns true when it is not the first run or the marker was
        /// created.
        /// </summary>
        public static bool setFirstRunDone()
        {
            if (isFirstRun())
            {
                setTPer();
                try
                {
                    FileStream file = new FileStream(filePathFirstRunDone(),FileMode.Create);
                    file.Close();
                    file = null;                    
                } catch (Exception e)
                {
                    Logging.errMsg("could not create first run done",e);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false when nothing is loaded, otherwise the serializer's result.
        /// </summary>
        public static bool persistUserConfig()
        {
            if (mainUserConfig == null)
                return false;
            return SerializerUtils.serializeXml(mainUserConfig,ConfigMgr.filePathConfigUser());
            
        }

        /// <summary>
        /// Stores now plus 30 days, as a DateTime.Ticks string, in the clmID value under
        /// HKCU\Software\Microsoft\Windows\CurrentVersion. It returns early when the value already
        /// exists, so the first stored expiry is never overwritten. Registry errors are logged
        /// only.
        /// </summary>
        private static void setTPer()
        {
            try 
            {      
                if (ConfigMgr.getInstallReg("clmID") != null)
                    return;           
                System.DateTime temp = System.DateTime.Now.AddDays(30);										
                string data = temp.Ticks.ToString();
                RegistryKey key = Registry.CurrentUser;			
                string path = "Software\\Microsoft\\Windows\\CurrentVersion";
                RegistryKey regKey = key.CreateSubKey(path);

                string somethingSimilar = "clmID";
                regKey.SetValue(somethingSimilar,data);
            }
            catch (System.Exception e) 
            {            
                Logging.errMsg("Could not create license date entry",e);
            }
        }

        /// <summary>
        /// Reads the stored ticks back as a DateTime. An empty or missing value triggers setTPer
        /// and returns now plus 30 days. A value that does not parse as Int64 or ticks returns the
        /// current time.
        /// </summary>
        private static DateTime getTPer()
        {
            string count = ConfigMgr.getInstallReg("clmID");
            if ((count == null)||(count == ""))
            {
                setTPer();
                return System.DateTime.Now.AddDays(30);
            }
            DateTime countd;
            long temp;
            try 
            {
                temp = Convert.ToInt64(count);
                DateTime date = new DateTime(temp);
                countd  = date;
            }
            catch (System.Exception e) 
            {
                Logging.errMsg("Could not convert license data entry",e);
                countd = System.DateTime.Now;			
            }

            return countd;	
        }

        /// <summary>
        /// Reads a string value from HKCU\Software\Microsoft\Windows\CurrentVersion. Returns null
        /// when the key or value is missing. It also returns null when reading throws, including a
        /// value that is not a string and so fails the cast.
        /// </summary>
        private static String getInstallReg(String key)
        {
            RegistryKey regKey = Registry.CurrentUser;
            try 
            {
                RegistryKey regKey2 = regKey.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion");                
                if (regKey2 == null)
                    return null;
                String result = (String)regKey2.GetValue(key);                
                return result;
            }
            catch (System.Exception e) 
            {
                Logging.errMsg("Could not read registry entry",e);
                return null;			
            }
        }

        /// <summary>
        /// Expired once today's midnight reaches the stored expiry. Example: an expiry on day D+30
        /// at 14:00 is not expired during day D+30 (midnight &lt; 14:00) and is expired from day
        /// D+31.
        /// </summary>
        public static bool isTPerXP() {
            return (DateTime.Today.Ticks >= TPer.Ticks);		
        }


        public static DateTime TPer
        {
            get 
            {
                return getTPer();
            }
        }

        /// <summary>
        /// Looks up the "license" value under the vendor subkey, first in HKLM and then in HKCU,
        /// and returns the first non-null value found. Returns null when neither holds one or the
        /// registry read throws.
        /// </summary>
        private static String getLicenceKey()
        {
            RegistryKey regKey;
            RegistryKey regKey2;
            String result = null;
            try 
            {
                regKey = Registry.LocalMachine.OpenSubKey("Software");
                regKey2 = regKey.OpenSubKey("CALRAREX\\Enterprise Search 1.5");
                if (regKey2 != null)
                {
                    result = (String)regKey2.GetValue("license");
                    if (result != null)
                        return result;
                }
                regKey = Registry.CurrentUser.OpenSubKey("Software");
                regKey2 = regKey.OpenSubKey("CALRAREX\\Enterprise Search 1.5");
                if (regKey2 != null)
                {
                    result = (String)regKey2.GetValue("license");
                    if (result != null)
                        return result;
                }                
                return null;
            }
            catch (System.Exception e) 
            {    
                Logging.errMsg("Error reading registry!",e);
                return null;
            }                        
        }
        
        /// <summary>
        /// Rejects keys that fail getString before touching the registry. A valid key is written to
        /// HKLM. If that throws, for example when there is no write access, it is written to HKCU
        /// instead. The result reflects only the key check, not whether either write succeeded.
        /// </summary>
        public static bool setLicenceKey(String key)
        {
            bool isValid = getString(key);
            if (!isValid)
                return false;
            RegistryKey regKey;
            RegistryKey regKey2;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey("Software", true);
                regKey2 = regKey.CreateSubKey("CALRAREX\\Enterprise Search 1.5");
                if(regKey2 != null)
                {
                    regKey2.SetValue("license", key);
                }
                return isValid;
            }
            catch(System.Exception e)
            {
                Logging.errMsg("Licensing: Could not write the license to registry/HKLM, trying to write to HKCU...",e);
                regKey = Registry.CurrentUser.OpenSubKey("Software", true);
                try
                {
                    regKey2 = regKey.CreateSubKey("CALRAREX\\Enterprise Search 1.5");
                    if(regKey2 != null)
                    {
                        regKey2.SetValue("license", key);
                    }
                    return isValid;
                }
                catch(System.Exception a)
                {
                    Logging.errMsg("Licensing: Could not write the license to registry:HKCU",a);
                    return isValid;
                }
            }
        }	
        /// <summary>
        /// Checks the structure of a 17-character key. For each of seven code positions, the getBC
        /// value of the character selects, through its low three bits, a character in
        /// positionInString. The set-bit count of that character's code must equal 2 plus the code
        /// value shifted right by 3. Finally, the sum of those counts minus 4 must equal getBC of
        /// the last character.
        /// </summary>
        private static bool getString(String s)
        {
            if (s == null)
                return false;
            if (s.Length != 17)
                return false;
            // The two tables are index-aligned with the seven loop passes: positionInCode[k] is
            // read on pass k, and positionInString is indexed by the low bits of that character's
            // code.
            int[] positionInString = {0,1,4,6,9,10,14};
            int[] positionInCode = {2,3,7,8,12,13,15};
            int i;

            int sum = 0;
            for(int I_p = 0; I_p < 7; I_p++) 
            {
                // temp packs two fields: bits 0–2 pick the target position and the higher bits
                // give the expected bit count minus 2.
                int temp = getBC(s[positionInCode[I_p]]);  
                i = temp & 0x07;         
                getBC(s[positionInString[i]]);
                // The char is passed as its UTF-16 code, so z is the number of set bits in the
                // character code itself, not in its getBC value.
                int z = getPosition(s[positionInString[i]]);              
                sum = sum + z;
                int x = 2 + (temp >> 3);              
                if (x != z) 
                {               
                    return false;
                }
            }
            // Example: seven passes each with z == 3 give sum 21, so the last character must have
            // getBC == 17.
            return ((sum - 0x04) == getBC(s[16]));
        }
        /// <summary>
        /// Maps a character to a small code. Letters become (code − 1) &amp; 0x3F; for example 'B'
        /// (66) gives 65 &amp; 63 = 1. Digits become ((code + 1) &amp; 7) | 0x18; for example '5'
        /// (53) gives 54 &amp; 7 = 6, then 6 | 24 = 30. Any other character gives 0.
        /// </summary>
        private static byte getBC(char c)
        {
            ushort temp;
            if (Char.IsLetter(c))
            {
                temp = (ushort)(((ushort)c)-1);
                c = (Char)temp;
                return (byte)(temp & 0x3F);
            }
            else  
            {
                if (Char.IsDigit(c))
                {
                    temp = (ushort)(((ushort)c)+1);
                    c = (Char) temp;
                    return (byte)((temp & 0x07)|0x18); 
                }
                else return 0x00;                  
            }
        }
        /// <summary>
        /// Counts set bits by clearing the lowest set bit on each pass. Example: 6 (110b) → 6&amp;5
        /// = 4 → 4&amp;3 = 0, so the count is 2. Zero or negative input returns 0.
        /// </summary>
        private static int getPosition(int n) 
        {
             int count = 0;
             while (n > 0) 
			 {
                count++;
				n = (n & (n-1));
             } 
			 return count;
        }
        /// <summary>
        /// The stored key is checked first, so a licensed install returns 2 without consulting the
        /// trial date. Otherwise the trial expiry decides between 1 and 0. Reading the expiry can
        /// itself write a new trial entry through getTPer.
        /// </summary>
        public static int AppLicState
        {
            get 
            {
                String key = getLicenceKey();
                if (getString(key))
                    return 2; //licensed
                if (!isTPerXP())
                    return 1; //trial
                else
                    return 0; //expired			
            }
        }
        //paths
        private static string pathProgramFolder()
        {
            return execAssemblyPath;            
        }
        /// <summary>
        /// Every per-user path derives from this one. The trailing separator makes the result a
        /// directory path that later Path.Combine calls extend.
        /// </summary>
        private static string pathLocalAppData()
        {
            string appData = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData,"calrarex enterprise search"+Path.DirectorySeparatorChar);
        }
        public static string pathConfigUser()
        {
            return Path.Combine(ConfigMgr.pathLocalAppData(),"config"+Path.DirectorySeparatorChar);        
        }
        public static string pathDisplayUser()
        {
            return Path.Combine(ConfigMgr.pathLocalAppData(),"display"+Path.DirectorySeparatorChar);                
        }        

        public static string filePathConfigUser()
        {
            return Path.Combine(ConfigMgr.pathConfigUser(),"userconfig.xml");
        }

        public static string filePathLibHistory()
        {
            return Path.Combine(ConfigMgr.pathConfigUser(),"libhistory.xml");
        }

        public static string filePathFirstRunDone()
        {
            return Path.Combine(ConfigMgr.pathConfigUser(),"firstrundone.xml");
        }

        /// <summary>
        /// Returns the user's own temp path exactly as stored when the flag is set. Otherwise it
        /// returns the temp folder under the per-user data folder, which ends with a separator.
        /// </summary>
        public static string tempDir()
        {
            ConfigMgr.checkUpdateUserConfig();
            if (mainUserConfig.useNonDefaultTempPath)
                return mainUserConfig.nonDefaultTempPath;
            return Path.Combine(ConfigMgr.pathLocalAppData(),"temp"+Path.DirectorySeparatorChar);
        }

        public static bool UseNonDefaultTempPath
        {
            get 
            {
                ConfigMgr.checkUpdateUserConfig();
                return mainUserConfig.useNonDefaultTempPath;
            }
        }
        /// <summary>
        /// Stores both values together and persists them at once. Failures are logged, not thrown.
        /// </summary>
        public static void setNonDefaultTempPath(bool useNonDefault, string path)
        {
            try 
            {
                ConfigMgr.checkUpdateUserConfig();                
                mainUserConfig.useNonDefaultTempPath = useNonDefault;
                mainUserConfig.nonDefaultTempPath = path;
                ConfigMgr.persistUserConfig();
            }
            catch (System.Exception e)
            {
                Logging.errMsg("could not set default temp path",e);
            }
        }

        /// <summary>
        /// The out values are preset to false and an empty string, so they are defined even when
        /// loading the config throws.
        /// </summary>
        public static void getNonDefaultTempPath(out bool useNonDefault, out string path)
        {
            useNonDefault = false;
            path = String.Empty;
            try 
            {
                ConfigMgr.checkUpdateUserConfig();                
                useNonDefault = mainUserConfig.useNonDefaultTempPath;
                path = mainUserConfig.nonDefaultTempPath;                
            }
            catch (System.Exception e)
            {
                Logging.errMsg("could not get default temp path",e);
            }

        }
        
        public static string logDir()
        {
            return Path.Combine(ConfigMgr.pathLocalAppData(),"Logging"+Path.DirectorySeparatorChar);
        }
        public static string launchDir
        {
            get 
            {
                return Path.Combine(ConfigMgr.pathLocalAppData(),"Launch"+Path.DirectorySeparatorChar);
            }
        }
        public static string pathIndexerTasklist()
        {
            return Path.Combine(ConfigMgr.pathConfigUser(),"indexerTasklist.xml");
        }
        /// <summary>
        /// A new GUID goes into the name on each call, so every call yields a different file.
        /// Callers must keep the returned path rather than call again.
        /// </summary>
        public static string logFile()
        {
            return Path.Combine(ConfigMgr.logDir(),"log"+Guid.NewGuid().ToString()+".txt");
        }
        public static bool allowTransmitError()
        {
            ConfigMgr.checkUpdateUserConfig();
            return mainUserConfig.allowTransmitError;
        }
        /// <summary>
        /// Returns the root of the given path, for example "C:\data\x" → "C:\". Returns null when
        /// the user configured a non-default library path. It reads mainUserConfig without lazy
        /// loading, so the config must already be loaded.
        /// </summary>
        public static string libBasePathFromSeed(string path)
        {
            if (mainUserConfig.useNonDefaultPathLib)            
                return null;
            else 
                return Path.GetPathRoot(path);
        }
        public static string pathIcons()
        {
            return Path.Combine(execAssemblyPath,"icons"+Path.DirectorySeparatorChar);
        }

        public static string pathMachineConfig()
        {
            return Path.Combine(execAssemblyPath, @"config\machine.xml");
        }

        public static string pathUserFiles()
        {
            return Path.Combine(execAssemblyPath,@"userfiles\");
        }

        /// <summary>
        /// Returns the same libraries folder as defaultPathIeLibrary.
        /// </summary>
        public static string defaultPathEmailLibrary()
        {
            return Path.Combine(pathLocalAppData(),@"libraries\");
            
        }
        public static string defaultPathIeLibrary()
        {
            return Path.Combine(pathLocalAppData(),@"libraries\");
        }

        public static string getLoggedInUser()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// Re-deserializes machine.xml from the program folder on each call and overwrites the
        /// static field. Returns false on a null result or an exception.
        /// </summary>
        private static bool ensureMachineConfig()
        {
            try 
            {
                machineConfig =(MachineConfig)SerializerUtils.deserializeXml(ConfigMgr.pathMachineConfig(),typeof(MachineConfig));            
                if (machineConfig == null)
                    return false;
                else return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not load machine config, install error",e);
                return false;
            }
        }

        public static String getCurrentUser()
        {
            try 
            {
                return Environment.UserName;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get user name",e);
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string whenever the machine config is unavailable, which makes
        /// isAllowedIndex fail for libraries that carry a serial.
        /// </summary>
        public static string getOsSerial()
        {
            try 
            {
                if (ConfigMgr.ensureMachineConfig())
                    return machineConfig.osSerial;                    
                else
                    return String.Empty;
            }
            catch (System.Exception e)
            {
                Logging.errMsg("failed os serial",e);
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns true when the flag cannot be read, for example when no config is loaded, so a
        /// failure counts as disabled.
        /// </summary>
        public static bool isOutlookDisabled()
        {
            try 
            {
                return (mainUserConfig.disableOutlook);
            }
            catch (Exception e)
            {
                Logging.errMsg("failed getting disable state of outlook",e);
                return true;
                
            }
        }
        /// <summary>
        /// Pair with userConfigChanged: capture the write time here, then compare it later to
        /// detect edits made by another process or instance.
        /// </summary>
        public static void setUserConfigCheckpoint()
        {
            lastChangeUserConfig = ConfigMgr.lastUserConfigChangeDate();
        }
        /// <summary>
        /// A missing file reads as the default DateTime, so the config file appearing or
        /// disappearing since the checkpoint also counts as a change.
        /// </summary>
        public static bool userConfigChanged()
        {
             return (!(lastChangeUserConfig.Ticks == ConfigMgr.lastUserConfigChangeDate().Ticks));
        }

        private static DateTime lastUserConfigChangeDate()
        {
            FileInfo userInfo;
            try 
            {            
                userInfo = new FileInfo(ConfigMgr.filePathConfigUser());
                if (userInfo.Exists)
                    return userInfo.LastWriteTime;
                else
                    return new DateTime();
            }
            catch (System.Exception e)
            {
                Logging.errMsg("could not check user config datetime",e);
                return new DateTime();
            }

        }

        /// <summary>
        /// Returns the config's own ArrayList instance, so changes made by the caller alter the
        /// loaded config directly.
        /// </summary>
        public static ArrayList activeLibPaths()
        {
            ConfigMgr.checkUpdateUserConfig();
            return mainUserConfig.activeLibPaths;
        }

        /// <summary>
        /// A file library is one that indexes files and is a system library. A network library
        /// indexes files and is not a system library. Libraries whose config cannot be read are
        /// skipped, and each flag ORs across all active paths.
        /// </summary>
        public static void hasLibPathsByType(out bool fileLib, out bool emailLib, out bool ieLib, out bool networkLib)
        {
            fileLib = false;
            emailLib = false;
            ieLib  = false;
            networkLib = false;
            ArrayList activePaths = ConfigMgr.activeLibPaths();
            foreach(string s in activePaths)
            {
                LibConfig conf = ConfigMgr.getLibConfig(s);
                if (conf != null)
                {
                    fileLib = fileLib || (conf.doIndexFiles&&conf.isSystemLibrary);
                    emailLib = emailLib || conf.doIndexEmails;
                    ieLib = ieLib || conf.doIndexIeCache;
                    networkLib = networkLib || (conf.doIndexFiles&&(!conf.isSystemLibrary));
                }
            }
        }

        /// <summary>
        /// The bool chooses system libraries (true) or network libraries (false) from the active
        /// list.
        /// </summary>
        private static ArrayList activeLibPathsFile(bool isSystemLib)
        {
            return FileUtils.filterFileLibs(activeLibPaths(),isSystemLib);
        }

        public static ArrayList activeLibPathsFilesSystem()
        {
            return ConfigMgr.activeLibPathsFile(true);
        }

        public static ArrayList activeLibPathsNetwork()
        {
            return ConfigMgr.activeLibPathsFile(false);
        }

        public static ArrayList activeLibPathsIeCache()
        {
            return FileUtils.filterIeCacheLibs(activeLibPaths());
        }

        public static ArrayList activeLibPathsEmail()
        {
            return FileUtils.filterEmailLibs(activeLibPaths());
        }


        /// <summary>
        /// Concatenates exclude folders from every readable library config in order. Duplicates
        /// across libraries are kept.
        /// </summary>
        public static ArrayList getExcludeEmailFolders(ArrayList libPaths)
        {
            ArrayList ret = new ArrayList();
            foreach(string s in libPaths)
            {
                LibConfig tempConf = ConfigMgr.getLibConfig(s);
                if (tempConf != null)
                {
                    if ((tempConf.excludeFolders != null) && (tempConf.excludeFolders.Count > 0))
                        ret.AddRange(tempConf.excludeFolders);
                }
            }
            return ret;
        }

        /// <summary>
        /// Each relative seed path is resolved against its library's own path through
        /// StringUtils.getAbsolutePath.
        /// </summary>
        public static StringCollection getSeedPathsForLibs(ArrayList libPaths)
        {
            StringCollection ret = new StringCollection();
            foreach(string s in libPaths)
            {
                LibConfig temp = ConfigMgr.getLibConfig(s);
                if (temp != null)
                {
                    if ((temp.seedPaths != null) && (temp.seedPaths.Count > 0))
                    {
                        foreach(string sl in temp.seedPaths)
                        {
                            ret.Add(StringUtils.getAbsolutePath(s,sl));
                        }
                    }
                }

            }
            return ret;
        }

        /// <summary>
        /// Assigns a new empty list rather than clearing the old one, so a list obtained earlier is
        /// left untouched.
        /// </summary>
        public static void clearMarkedActiveLibs()
        {
            markedActiveLibs = new ArrayList();
        }

        public static void markNewActiveLib(String path)
        {            
            if (markedActiveLibs == null)
                markedActiveLibs = new ArrayList();
            markedActiveLibs.Add(path);
        }
        public static void markNewActiveLib(ArrayList paths)
        {
            if (markedActiveLibs == null)
                markedActiveLibs = new ArrayList();
            if (paths != null)
                foreach (string s in paths)
                    markedActiveLibs.Add(s);
        }
        public static void commitMarkedLibs()
        {
            commitMarkedLibs(true);
        }
        /// <summary>
        /// With clearOldLibs true, the active list becomes exactly the deduplicated marked paths;
        /// with false, new paths are appended. Example: active [A,B] and marked [B,C] give [B,C] or
        /// [A,B,C]. The staging list is cleared even when persisting fails. It requires a loaded
        /// config.
        /// </summary>
        public static void commitMarkedLibs(bool clearOldLibs)
        {            
            if (clearOldLibs || mainUserConfig.activeLibPaths == null)
                mainUserConfig.activeLibPaths = new ArrayList();

            if (markedActiveLibs != null)
            {
                foreach(string s in markedActiveLibs)
                {                
                    try 
                    {
                        if (!mainUserConfig.activeLibPaths.Contains(s))
                            mainUserConfig.activeLibPaths.Add(s);
                    }
                    catch (System.Exception e)
                    {
                        Logging.errMsg("could not add active lib",e);
                    
                    }
                    

                }
            }
            Logging.infoMsg("try to commit lib list",null);
            if (!persistUserConfig())
                Logging.errMsg("could not persist user config info",null);
            clearMarkedActiveLibs();
        }

        /// <summary>
        /// Exceptions yield a new empty history. A null from the deserializer is passed through,
        /// which is why callers check for null.
        /// </summary>
        public static LibHistory getLibHistory()
        {
            try 
            {
                return (LibHistory)SerializerUtils.deserializeXml(filePathLibHistory(),typeof(LibHistory));
            } catch (Exception e)
            {
                Logging.errMsg("could not get lib history",e);
                return new LibHistory();
            }
            
        }
        public static void setLibHistory(LibHistory hist)
        {
            try
            {
                SerializerUtils.serializeXml(hist,filePathLibHistory());
            }
            catch (Exception e)
            {
                Logging.errMsg("could not set lib history",e);
            }
        }

        /// <summary>
        /// Read-modify-write of the whole history file: it loads, adds one entry, then rewrites the
        /// file.
        /// </summary>
        public static void addToLibHistory(string path, LibConfig conf)
        {
            LibHistory hist = ConfigMgr.getLibHistory();
            if (hist == null)
                hist = new LibHistory();
            hist.addLib(path,conf);
            ConfigMgr.setLibHistory(hist);
        }

        public static void refreshLibHistory()
        {
            try 
            {
                LibHistory hist = getLibHistory();
                if (hist == null)
                    hist = new LibHistory();
                hist.refreshEntries();
                setLibHistory(hist);
            }
            catch (System.Exception e)
            {
                Logging.errMsg("refresh lib hist not successful",e);
            }
        }

        public static ArrayList getLibPathsFromLibHistoryEmail()
        {
            LibHistory hist = ConfigMgr.getLibHistory();            
            if (hist == null)
                return new ArrayList();
            else
                return hist.getEmailLibPathsFromLibHistory();
        }

        public static ArrayList getLibPathsFromLibHistoryIeCache()
        {
            LibHistory hist = ConfigMgr.getLibHistory();            
            if (hist == null)
                return new ArrayList();
            else
                return hist.getIeLibPathsFromLibHistory();
        }

        public static ArrayList getLibPathsFromLibHistoryFiles(string drive)
        {
            LibHistory hist = ConfigMgr.getLibHistory();            
            if (hist == null)
                return new ArrayList();
            else
                return hist.getLibPathsFromLibHistory(drive,true,false,false);
        }

        /// <summary>
        /// A library counts as never indexed when neither version file A nor version file B exists.
        /// An access error is treated as never indexed.
        /// </summary>
        public static bool getIsFirstTime(string libPath)
        {
            try 
            {
                return !File.Exists(FileNames.getVersionApath(libPath))
                    &&
                    !File.Exists(FileNames.getVersionBpath(libPath));
            }
            catch (Exception e)
            {
                Logging.errMsg("error accessing isFirstTime, assume yes",e);
                return true;
            }
        }
        /// <summary>
        /// Returns the newer write time of the two version files, or the time of the only one that
        /// exists. Callers such as getLibraryStatus check getIsFirstTime first, so the case where
        /// both files are missing is avoided. Errors return the default DateTime.
        /// </summary>
        public static DateTime getLastIndexTime(string libPath)
        {
            FileInfo versionA;
            FileInfo versionB;
            try 
            {
                versionA = null;
                versionB = null;

                versionA = new FileInfo(FileNames.getVersionApath(libPath));
                versionB = new FileInfo(FileNames.getVersionBpath(libPath));
                
                if (versionA.Exists && !versionB.Exists)
                    return versionA.LastWriteTime;
                if (!versionA.Exists && versionB.Exists)
                    return versionB.LastWriteTime;
                if (versionA.LastWriteTime.Ticks > versionB.LastWriteTime.Ticks)
                    return versionA.LastWriteTime;
                else
                    return versionB.LastWriteTime;            
            }
            catch (System.Exception e)
            {
                Logging.errMsg("could not get last index time",e);
                return new DateTime();
            }
        }

        /// <summary>
        /// Builds a localized status string: "not indexed", or "indexed" followed by the date and
        /// short time of the last index.
        /// </summary>
        public static string getLibraryStatus(string libPath)
        {
            if (ConfigMgr.getIsFirstTime(libPath))
                return ContentAccess.getString("lib_status_not_indexed");
            DateTime indexTime = ConfigMgr.getLastIndexTime(libPath);
            return ContentAccess.getString("lib_status_indexed")+" "+StringUtils.convertDateToString(indexTime)+" "+indexTime.ToShortTimeString();            
        }

        /// <summary>
        /// localPath is XmlIgnore, so it is not part of the stored file and is reassigned here
        /// after every load.
        /// </summary>
        public static LibConfig getLibConfig(string dir)
        {
            LibConfig retValue = FileUtils.getLibConfig(dir);
            if (retValue != null)
                retValue.localPath = dir;
            return retValue;
        }
        
        public static LibIndexConfig getLibIndexConfig(string dir)
        {
            try 
            {
                return (LibIndexConfig)SerializerUtils.deserializeXml(FileNames.getLibraryIndexConfig(dir),typeof(LibIndexConfig));
            } catch (Exception e)
            {
                Logging.errMsg("could not get lib index config "+dir,e);
                return null;
            }
        }
        public static bool setLibIndexConfig(LibIndexConfig config, string libPath)
        {
            try 
            {
                return SerializerUtils.serializeXml(config,FileNames.getLibraryIndexConfig(libPath));
            } 
            catch (Exception e)
            {
                Logging.errMsg("could not write libIndexConfig",e);                 
                return false;
            }
        }
	}				
}
