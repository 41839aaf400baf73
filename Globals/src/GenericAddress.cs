/*
 * Defines a family of address types that locate an item in a store: an email message, an
 * attachment of it, an email folder, a URL, a directory or a file. Each subclass reports its kind
 * through getAddressType and its store through getStoreType, so callers can branch on those values
 * before casting. The email types keep the item and store ids as byte arrays, offer hex-string
 * forms of them, and concatenate those strings into getUniqueId.
 */
using System;

namespace Synopsis.Globals
{
	public abstract class GenericAddress
	{
		public abstract AddressType getAddressType();
        public abstract StoreType getStoreType();
	}

    [Serializable()]
    public class AddressEmail : GenericAddress
    {
        /// <summary>
        /// Raw id bytes. The hex setters and getters convert to and from these arrays.
        /// </summary>
        protected byte[] myItemID;
        protected byte[] myStoreID;              
        protected string myProfile;

        public AddressEmail()
        {            
        }
        public AddressEmail(string profile, byte[] msgId, byte[] storeId)
        {
            myProfile = profile;
            myItemID = msgId;
            myStoreID = storeId;                        
        }
        /// <summary>
        /// Replaces the item id with the bytes parsed from a hex string by
        /// StringUtils.convertHexToByte.
        /// </summary>
        public virtual void setItemIdString(string aItemID)
        {
            myItemID = StringUtils.convertHexToByte(aItemID);
        }        
        
        public override AddressType getAddressType()
        {
            return AddressType.EmailMessage;
        }
        public override StoreType getStoreType()
        {
            return StoreType.Email;
        }

        /// <summary>
        /// Builds an attachment address that shares this message's profile and id arrays, adding
        /// the attachment index and file name.
        /// </summary>
        public AddressEmailAttachment getCloneWithAttachment(int attachmentIndex, string filename)
        {            
            return new AddressEmailAttachment(profile, itemId, storeId, filename, attachmentIndex);
        }
        public byte[] itemId
        {
            get
            {
                return myItemID;
            }
            set
            {
                myItemID = value;
            }
        }        

        public byte[] storeId
        {
            get
            {
                return myStoreID;
            }
            set
            {
                myStoreID = value;
            }
        }
        public string profile
        {
            get
            {
                return myProfile;
            }
            set
            {
                myProfile = value;
            }
        }

        /// <summary>
        /// Null ids give an empty string. Otherwise the result is uppercase hex, so equal ids
        /// always give the same text.
        /// </summary>
        public string getItemIdString()
        {
            if (myItemID == null)
                return String.Empty;
            return StringUtils.convertByteArrToHex(myItemID).ToUpper();
        }
        public string getStoreIdString()
        {
            
            if (myStoreID == null)
                return String.Empty;
            return StringUtils.convertByteArrToHex(myStoreID).ToUpper();
        }
        /// <summary>
        /// Item hex followed by store hex. Either part is empty when its id is null.
        /// </summary>
        public string getUniqueId()
        {
            return getItemIdString()+getStoreIdString();
        }

        /// <summary>
        /// Copies len bytes starting at from into a new array. If source is null or too short, it
        /// logs an error and leaves the current id unchanged. Example: a 10-byte source with from 8
        /// and len 4 fails because 10 &lt; 12.
        /// </summary>
        public virtual void setItemIdArray(byte[] source, int from, int len)
        {
            if ((source == null) || (source.Length <from+len))
            {
                Logging.errMsg("Params invalid, probably out of bound",null);
                return;
            }
            myItemID = new byte[len];
            for(int i = 0;i<len;i++)
            {
                myItemID[i] = source[from+i]; 
            }
        }

        public virtual void setStoreIdArray(byte[] source, int from, int len)
        {
            if ((source == null) || (source.Length <from+len))
            {
                Logging.errMsg("Params invalid, probably out of bound",null);
                return;
            }
            myStoreID = new byte[len];
            for(int i = 0;i<len;i++)
            {
                myStoreID[i] = source[from+i]; 
            }
        }

        public void setStoreIdString(string astoreID)
        {
            myStoreID = StringUtils.convertHexToByte(astoreID);
        }
    }

    /// <summary>
    /// Locates one attachment within an email message. The index and file name are fixed at
    /// construction and are read-only.
    /// </summary>
    public class AddressEmailAttachment : AddressEmail
    {
        private int myNthElem;
        private string myFileName;


        public AddressEmailAttachment(string profile, byte[] msgId, byte[] storeId, string filename, int nThElem) : base(profile,msgId,storeId)
        {            
            myNthElem = nThElem;
            myFileName = filename;
        }

        public override AddressType getAddressType()
        {
            return AddressType.EmailAttachment;
        }
        public override StoreType getStoreType()
        {
            return StoreType.Email;
        }
    
        public int nThElem
        {
            get
            {
                return myNthElem;
            }            
        }
        public string filename
        {
            get
            {
                return myFileName;
            }
        }
    }

    [Serializable()]
    public class AddressFolder :AddressEmail
    {        
        private string myFolderName;
        public string folderName
        {
            get
            {
                return myFolderName;
            }
            set
            {
                myFolderName = value;
            }
        }


        public override AddressType getAddressType()
        {
            return AddressType.EmailFolder;
        }
        public override StoreType getStoreType()
        {
            return StoreType.Email;
        }

        /// <summary>
        /// True only after both the item id and the store id have been set.
        /// </summary>
        public bool isInitialized()
        {
            return ((myItemID != null)&&(myStoreID != null));
        }

        public AddressFolder() : base()
        {           
        }
    }

    public class AddressUrl : GenericAddress
    {
        private string myUrl;
        public override AddressType getAddressType()
        {
            return AddressType.Url;
        }
        public override StoreType getStoreType()
        {
            return StoreType.Url;
        }

        public AddressUrl(string aUrl)
        {
            myUrl = aUrl;
        }
        public string url
        {
            get
            {
                return myUrl;
            }
        }
    }

    public class AddressFileDir : GenericAddress
    {
        private string myDir;
        public override AddressType getAddressType()
        {
            return AddressType.FileDirectory;
        }
        public override StoreType getStoreType()
        {
            return StoreType.File;
        }
        public AddressFileDir(string dir)
        {
            myDir = dir;
        }
        public string dir
        {
            get
            {
                return myDir;
            }
        }

    }

    public class AddressFileSystem : GenericAddress
	{
        private string myDir;
        private string myFilename;
		public AddressFileSystem(string dir, string filename)
		{
            myDir = dir;
            myFilename = filename;
		}


        public override AddressType getAddressType()
        {
            return AddressType.FileSystem;
        }
        public override StoreType getStoreType()
        {
            return StoreType.File;
        }
        public string dir
        {
            get
            {
                return myDir;
            }
        }
        public string filename
        {
            get
            {
                return myFilename;
            }
        }

        /// <summary>
        /// Combines the dir and filename given to the constructor into one full path.
        /// </summary>
        public string filepath
        {
            get
            {
                return System.IO.Path.Combine(dir,filename);
            }
        }
	}
}
