/*
 * Holds one library's settings as serialized to XML. localPath, status and size are marked
 * XmlIgnore, so they exist only at runtime and ConfigMgr.getLibConfig refills localPath after each
 * load.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace Synopsis.Globals
{	
    [XmlIncludeAttribute(typeof(AddressFolder))]
        public class LibConfig    
    {        
        [XmlIgnoreAttribute]
        public string localPath = null;
        [XmlIgnoreAttribute]
        public string status = null;
        [XmlIgnoreAttribute]
        public long size = 0;
        public bool isSystemLibrary = false;
        public string creator = string.Empty;
        public string description = string.Empty;
        public int numberReverseFiles = 0;
        public int numberForwardFiles = 0;
        public bool doIndexFiles = false;
        public bool doIndexEmails = false;
        public string emailUser = null;        
        public ArrayList seedPaths = null;
        public string osSerial = null;        
        public bool doIndexIeCache = false;
        /// <summary>
        /// A new GUID is generated per instance. When deserialized, the stored value overwrites it.
        /// </summary>
        public string guid = System.Guid.NewGuid().ToString();
        public ArrayList excludeFolders = null;
    }


}
