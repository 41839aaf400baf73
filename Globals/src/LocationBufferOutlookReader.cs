/*
 * Parses an Outlook email location record held in a byte array and answers lookups against it. The
 * constructor validates the header, decodes the folder name and profile, and records where the
 * folder item id and store id lie. It then walks the message entries and maps each message id to
 * its entry offset in synMsgIds. That map serves lookups through getMsgPointer and getAddress. It
 * also acts as the set of ids still outstanding, which callers shrink with removeSynId and inspect
 * with hasRemainingSynIds or remainingSynIds. Address objects receive this same array with offsets
 * and lengths, so the array passed in must stay unchanged while they are in use.
 */
using System;
using System.Collections;

namespace Synopsis.Globals
{
	public class LocationBufferOutlookReader
	{
		/// <summary>
		/// The whole record; the header and every message entry are read in place from this array.
		/// </summary>
		private byte [] bufferLocation;
        /// <summary>
        /// Cursor used only while the constructor parses the record.
        /// </summary>
        private int bufferLocationPos;
		private int bufferLen;
        /// <summary>
        /// Offset of the first message entry, just after the store id; getAllIds starts its walk
        /// here.
        /// </summary>
        private int posMessgeContent;
        private string profile;
        private string folderName;
        private int folderItemIdStart;
        private int folderItemIdLen;
        private int storeIdStart;
        private int storeIdLen;
        /// <summary>
        /// Maps a message id (uint) to the offset of that message's entry; when ids are duplicated,
        /// the first occurrence keeps the mapping.
        /// </summary>
        System.Collections.Hashtable synMsgIds;
		/// <summary>
		/// True only when parsing ended exactly at the declared record length; callers read it
		/// through initialized.
		/// </summary>
		private bool initOK=false;

		/// <summary>
		/// Header layout, all integers big-endian: byte 0 is the type, bytes 1-4 the total record
		/// length, then four fields each prefixed by a 2-byte length: folder path (UTF-8), profile
		/// (UTF-8), folder item id and store id. Message entries follow up to the declared length.
		/// </summary>
		public LocationBufferOutlookReader(ref byte[] content)
		{
            try
            {
                System.Text.UTF8Encoding oEncoding =new System.Text.UTF8Encoding();

                if (content==null)
                {
                    initOK=false;
                    Logging.errMsg("invalid init in outlook buffer reader");
                    return;
                }
                if (content.Length<11)
                {
                    initOK=false;
                    Logging.errMsg("invalid init in outlook buffer reader, content len");
                    return;
                }
                if (content[0]!=(byte)LocationType.OutlookEmail)
                {
                    initOK=false;
                    Logging.errMsg("invalid init in outlook buffer reader, loc type");
                    return;
                }
                this.bufferLocation= content;
                // Bytes 1-4 of 00 00 01 2C give 300. A length beyond the array is rejected, but a
                // longer array is accepted and only its first bufferLen bytes are parsed.
                this.bufferLen = (bufferLocation[1]<<24)+(bufferLocation[2]<<16)+(bufferLocation[3]<<8)+bufferLocation[4];
                if (bufferLen>bufferLocation.Length)
                {
                    initOK=false;
                    Logging.errMsg("invalid init in outlook buffer reader, buf len");
                    return;
                }
                bufferLocationPos = 5;
                int folderPathLen=(bufferLocation[bufferLocationPos]<<8)+bufferLocation[bufferLocationPos+1];
                bufferLocationPos+=2;
                // A zero length leaves folderName null rather than empty; the same holds for
                // profile below.
                if (folderPathLen>0)
                {
                    this.folderName = oEncoding.GetString(bufferLocation,bufferLocationPos,folderPathLen);
                    bufferLocationPos+=folderPathLen;
                }
                int profileLen=(bufferLocation[bufferLocationPos]<<8)+bufferLocation[bufferLocationPos+1];
                bufferLocationPos+=2;
                if (profileLen>0)
                {
                    this.profile     = oEncoding.GetString(bufferLocation,bufferLocationPos,profileLen);
                    bufferLocationPos+=profileLen;
                }
                this.folderItemIdLen  = (bufferLocation[bufferLocationPos]<<8)+bufferLocation[bufferLocationPos+1];
                bufferLocationPos+=2;
                // The item id and store id are not decoded; only their start and length are kept
                // for getAddressFolder and getAddressEmail.
                this.folderItemIdStart=bufferLocationPos;
                bufferLocationPos+=this.folderItemIdLen;

                this.storeIdLen  = (bufferLocation[bufferLocationPos]<<8)+bufferLocation[bufferLocationPos+1];
                bufferLocationPos+=2;
                this.storeIdStart = bufferLocationPos;
                bufferLocationPos+=this.storeIdLen;

                posMessgeContent=bufferLocationPos;

                this.synMsgIds = new Hashtable();
                // Each entry has a 4-byte length counting itself, a 4-byte message id, then the
                // item id and attachment list read by getAllIds and getAttachmentIndex. A length
                // of 10 or less throws, and the catch below turns that into initOK false.
                while (bufferLocationPos<bufferLen)
                {
                    int locationEntryLen = (bufferLocation[bufferLocationPos]<<24)+(bufferLocation[bufferLocationPos+1]<<16)+(bufferLocation[bufferLocationPos+2]<<8)+bufferLocation[bufferLocationPos+3];
                    if (locationEntryLen<=10)
                    {
                        throw new ApplicationException("invalid msg format, location entry invalid");
                    }
                    uint mailID = (uint)(bufferLocation[bufferLocationPos+4]<<24)+(uint)(bufferLocation[bufferLocationPos+5]<<16)+(uint)(bufferLocation[bufferLocationPos+6]<<8)+bufferLocation[bufferLocationPos+7];
                    // Duplicates are logged and skipped, so the first entry with a given id keeps
                    // the mapping.
                    if (!this.synMsgIds.ContainsKey(mailID))
                    {
                        this.synMsgIds.Add(mailID,bufferLocationPos);
                    }
                    else
                    {
                        Logging.errMsg("try to add synmsg id, but id already exists, skip");
                    }
                    bufferLocationPos+=locationEntryLen;
                }
                // An entry running past the declared length leaves the cursor beyond bufferLen,
                // which marks the record invalid even though the map has already been filled.
                if (bufferLocationPos != bufferLen)
                {
                    this.initOK=false;
                }
                else
                {
                    initOK=true;
                }
            }
            catch (Exception ex)
            {
                Logging.errMsg("could not init correctly, library partially invalid",ex);
                initOK=false;
            }
		}

        /// <summary>
        /// Lists every message id and every non-zero attachment id of both kinds, in buffer order,
        /// by parsing the entries again. It ignores synMsgIds, so ids already removed still appear.
        /// Each entry is stepped through field by field: 8 bytes of length and id, a 1-byte item id
        /// length and the item id, a 1-byte attachment count, then for each attachment two 4-byte
        /// ids, a 2-byte name length and the name. There is no catch here, so a malformed entry
        /// throws to the caller.
        /// </summary>
        public ArrayList getAllIds()
        {
            int pos= this.posMessgeContent;
            ArrayList itemArray = new ArrayList();
            while (pos<bufferLen)
            {
                int locationEntryLen = (bufferLocation[pos]<<24)+(bufferLocation[pos+1]<<16)+(bufferLocation[pos+2]<<8)+bufferLocation[pos+3];
                if (locationEntryLen<=10)
                {
                    throw new ApplicationException("invalid msg format, location entry invalid");
                }
                uint msg = (uint)(bufferLocation[pos+4]<<24)+(uint)(bufferLocation[pos+5]<<16)+(uint)(bufferLocation[pos+6]<<8)+bufferLocation[pos+7];
                itemArray.Add(msg);
                pos+=8;
                int itemIDLen=bufferLocation[pos];
                pos+=1+itemIDLen;
                //attachments
                int numAttachments = bufferLocation[pos];
                pos++;
                for (int i=0;i<numAttachments;i++)
                {
                    uint attachidext = (uint)(bufferLocation[pos]<<24)+(uint)(bufferLocation[pos+1]<<16)+(uint)(bufferLocation[pos+2]<<8)+bufferLocation[pos+3];
                    uint attachid    = (uint)(bufferLocation[pos+4]<<24)+(uint)(bufferLocation[pos+5]<<16)+(uint)(bufferLocation[pos+6]<<8)+bufferLocation[pos+7];
                    int filenamelen = (bufferLocation[pos+8]<<8)+bufferLocation[pos+9];
                    if (attachidext!=0)
                    {
                        itemArray.Add(attachidext);
                    }
                    if (attachid!=0)
                    {
                        itemArray.Add(attachid);
                    }
                    pos+=10+filenamelen;
                }
            }
            return itemArray;

        }

        /// <summary>
        /// Turns false for an id once removeSynId has taken it out.
        /// </summary>
        public bool existsSynId(uint id)
        {
            return this.synMsgIds.ContainsKey(id);
        }

        public bool initialized
        {
            get
            {
                return initOK;
            }
        }

        public bool hasRemainingSynIds
        {
            get
            {
                return (this.synMsgIds.Count>0);
            }
        }

        /// <summary>
        /// Removing an id also hides it from getMsgPointer and from the attachment search in
        /// getAddress. Removing an absent id only logs.
        /// </summary>
        public void removeSynId(uint id)
        {
            if (this.synMsgIds.ContainsKey(id))
            {
                this.synMsgIds.Remove(id);
            }
            else
            {
                Logging.errMsg("attempt to remove key, but key does not exist");
            }
        }

        /// <summary>
        /// Copies the keys into a new list, so callers may call removeSynId while iterating the
        /// result; the order follows the Hashtable and is not the buffer order.
        /// </summary>
        public ArrayList remainingSynIds()
        {
            ArrayList returnlist = new ArrayList();
            foreach (uint synid in this.synMsgIds.Keys)
            {
                returnlist.Add(synid);
            }
            return returnlist;
        }

        /// <summary>
        /// Searches one message entry's attachments for attachId. When isFileNameId is set, it
        /// compares each attachment's second id (attachid); otherwise it compares the first
        /// (attachidext). On a match, index is the attachment's position in the list and filename
        /// its UTF-8 name, or empty when the name length is zero. A read past the end of the buffer
        /// is caught and reported as no match.
        /// </summary>
        private bool getAttachmentIndex(uint attachId,bool isFileNameId,int startPos,int msgLen,out int index,out string filename)
        {
            filename = String.Empty;
            try
            {
                // Skips the 4-byte entry length and the 4-byte message id.
                int pos = startPos + 8;
                int itemIDLen=this.bufferLocation[pos];
                pos+=1+itemIDLen;
                //attachments
                int numAttachments = this.bufferLocation[pos];
                pos++;
                for (int i=0;i<numAttachments;i++)
                {
                    uint attachidext = 
                        ((uint)(bufferLocation[pos]  <<24)
                        +(uint)(bufferLocation[pos+1]<<16)
                        +(uint)(bufferLocation[pos+2]<<8)
                        +        bufferLocation[pos+3]);
                    uint attachid   =
                        ((uint)(bufferLocation[pos+4]<<24)
                        +(uint)(bufferLocation[pos+5]<<16)
                        +(uint)(bufferLocation[pos+6]<<8)
                        +        bufferLocation[pos+7]);
                    int filenamelen =
                        (bufferLocation[pos+8]<<8)
                        +bufferLocation[pos+9];
                    if ((isFileNameId && attachid==attachId)
                        || ((!isFileNameId) && attachidext==attachId))
                    {
                        System.Text.UTF8Encoding oEncd = new System.Text.UTF8Encoding();
                        if (filenamelen > 0)
                        {
                            filename = oEncd.GetString(bufferLocation, pos + 10, filenamelen);
                        }
                        index = i;
                        return true;
                    }
                    pos+=10+filenamelen;
                }
                index = 0;
                return false;
            }
            catch (Exception ex)
            {
                Logging.errMsg("severe, could not check for attachment",ex);
                index = 0;
                return false;
            }
        }

        /// <summary>
        /// Looks up the entry offset for a message id and reads that entry's 4-byte length from the
        /// buffer. Both outs stay 0 when the id is not in the map.
        /// </summary>
        public bool getMsgPointer(uint synMsgId,out int startpos,out int msgLen)
        {
            startpos=0;
            msgLen=0;
            try
            {
                if (this.synMsgIds.ContainsKey(synMsgId))
                {
                    int pos=(int)synMsgIds[synMsgId];
                    msgLen = (bufferLocation[pos]<<24)+(bufferLocation[pos+1]<<16)+(bufferLocation[pos+2]<<8)+bufferLocation[pos+3];
                    startpos=pos;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.errMsg("msg pointer could not be retrieved",ex);
                return false;
            }
        }

        private AddressFolder getAddressFolder()
        {
            AddressFolder addfld = new AddressFolder();
            addfld.folderName = this.folderName;
            addfld.profile = this.profile;
            //setting more efficiently by omitting copy into array with setItemIdArray(Arrayduplicated..)
            addfld.setItemIdArray(this.bufferLocation, this.folderItemIdStart, this.folderItemIdLen);
            addfld.setStoreIdArray(this.bufferLocation,this.storeIdStart,this.storeIdLen);
            return addfld;
        }

        public GenericAddress getContainerFolder()
        {
            return this.getAddressFolder();
        }
        /// <summary>
        /// Builds the message address from the entry's own item id, whose 1-byte length sits at
        /// offset 8 and whose bytes start at offset 9, and from the store id shared by the whole
        /// folder record.
        /// </summary>
        private AddressEmail getAddressEmail(uint synMsgId,int startpos,int msglen)
        {
            try
            {
                int itemIdLen=bufferLocation[startpos+8];
                AddressEmail addrEmail = new AddressEmail();
                addrEmail.profile = this.profile;
                //setting more efficiently by omitting copy into array with setItemIdArray(Arrayduplicated..)
                addrEmail.setItemIdArray(bufferLocation,startpos+9,itemIdLen);
                addrEmail.setStoreIdArray(bufferLocation,this.storeIdStart,this.storeIdLen);
                return addrEmail;
            }
            catch (Exception ex)
            {
                Logging.errMsg("severe error in getting email address, probably corrupted loc file",ex);
                return null;
            }
        }

        /// <summary>
        /// Resolves contentID to an address and its container. Unless isFileNameID is set,
        /// contentID is first tried as a message id, which yields the email and its folder.
        /// Otherwise, or if that lookup fails, each message still in the map is searched for an
        /// attachment with that id. On a hit, the container is the email and adr a clone of it
        /// carrying the attachment index and name. Hashtable order decides which message wins if
        /// several share the id.
        /// </summary>
        public bool getAddress(uint contentID,bool isFileNameID,out GenericAddress adr,out GenericAddress container)
        {
            adr = null;
            container = null;
            try
            {
                //first, do regular mail id mapping
                int startPos,msgLen;
                if (!isFileNameID && this.getMsgPointer(contentID,out startPos,out msgLen))
                {
                    adr = this.getAddressEmail(contentID,startPos,msgLen);
                    container = this.getAddressFolder();
                    return true;
                }
                //check if id is attachment and hence handle different case...
                foreach (uint synid in this.synMsgIds.Keys)
                {
                    if (getMsgPointer(synid,out startPos,out msgLen))
                    {
                        int attachmentIndex;
                        string attachmentFilename;
                        if (this.getAttachmentIndex(contentID,isFileNameID,startPos,msgLen,out attachmentIndex,out attachmentFilename))
                        {
                            container = this.getAddressEmail(synid,startPos,msgLen);
                            adr = ((AddressEmail)container).getCloneWithAttachment(attachmentIndex,attachmentFilename);
                            return true;
                        }
                    }
                    else
                    {
                        Logging.errMsg("could not find msgid, although expected");
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logging.errMsg("could not get address from outlook reader",ex);
                return false;
            }
        }
	}
}
