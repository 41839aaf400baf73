using System;
using System.Collections;

namespace Synopsis.Globals
{
    /// <summary>
    /// the config for a user
    /// </summary>
    [Serializable]    
    public class UserConfig
    {
        public UserConfig()
        {
            // Created here so a new config never has a null active list.
            activeLibPaths = new ArrayList();
        }

        /// <summary>
        /// all that are active
        /// </summary>
        public ArrayList activeLibPaths;

        /// <summary>
        /// true if to log to harddisk
        /// </summary>
        public bool logToHd = true;

        /// <summary>
        /// true if the non default temp path is to be used
        /// </summary>
        public bool useNonDefaultTempPath = false;

        /// <summary>
        /// path to use for temporary operations
        /// </summary>
        public string nonDefaultTempPath = "d:\\temp";

        /// <summary>
        /// os serial of this machine to be sure
        /// </summary>
        public string osSerial = null;

        /// <summary>
        /// true if errors are to be sent to home base
        /// </summary>
        public bool allowTransmitError = true;
        /// <summary>
        /// set if /no outlook lookup should be done
        /// </summary>
        public bool disableOutlook = false;

        public bool useNonDefaultPathLib = false;

        /// <summary>
        /// Unlike activeLibPaths, this starts null, so callers must check it before use.
        /// </summary>
        public ArrayList nonDefaultPaths = null;

		public string userEmail = string.Empty;
	}
}
