/*
 * Reads location records from a location file, finding each one through a MemoryHash pointer table
 * whose values pack a 4-bit bucket and a 28-bit file offset. readOldLocation seeks to the offset
 * and loads the record. readLocationDetail and readContentInfo then dispatch on the record's first
 * byte to decoders for file-system directories, Outlook email folders and URLs, producing
 * GenericAddress objects. openExisting must run before any lookup. In writable mode it creates the
 * rollback file and opens the location file; in read-only mode the location file is opened on the
 * first read. close releases the streams and update reopens everything.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;

namespace Synopsis.Globals
{
	public class LocationMgrBase : IDisposable
	{
		/// <summary>
		/// Packed table values keep the bucket in the top 4 bits and the record offset in the lower
		/// 28; for 0xF0001234, getEntry yields bucket 15 and pointer 0x1234.
		/// </summary>
		protected const uint   maskPointerLocation= 0xFFFFFFF;
		protected const uint   maskBucket= 0xF0000000;
		/// <summary>
		/// Bucket values reserved for email and web records; file-system records use buckets 0 to
		/// 10 from MathUtils.
		/// </summary>
		public const  byte     emailLocation= 0xF;
		public const  byte     httpLocation= 0xE;

		protected const int defaultBufferSizeLocation=65536;
		/// <summary>
		/// Size of the first read in readOldLocation; records declared longer than this need a
		/// second read.
		/// </summary>
		protected const int blockSizeHD=4096;
  
		protected string myFilePathAddressTable;
		protected string myFilePathContent;
		protected string myLocFile;
		protected Uri baseDir;
		protected bool isReadOnly;

		protected MemoryHash pointerTable;
		//location file
		protected FileStream locStream=null;
		protected BufferedStream locBuf=null;

		//rollback 
		protected string myRollback;
		protected FileStream rollbackFile=null;
		protected byte[] rollbackHeader;

        /// <summary>
        /// Per content id, holds either the hash of the file's first block or null when the file
        /// could not be opened; filled by readFileInfoCheckAccess and kept across close.
        /// </summary>
        protected Hashtable fileAvailable;
        /// <summary>
        /// Read buffer reused for hashing, sized to Crypter.HashBlockSize on first use.
        /// </summary>
        private byte[] hashBuffer;

        public LocationMgrBase(string locFile,string filePathAddressTable,string filePathContent,string filePathRollback,bool readOnly)
		{
			this.myLocFile=locFile;
			this.myFilePathAddressTable=filePathAddressTable;
			this.myFilePathContent=filePathContent;
			this.myRollback=filePathRollback;
			this.isReadOnly=readOnly;
			// The trailing backslash makes the Uri a directory, so relative paths stored in
			// records resolve inside the location file's folder instead of replacing its last
			// segment.
			this.baseDir = new Uri(Path.GetDirectoryName(locFile)+"\\");
		}

		/// <summary>
		/// Closes the streams, then reopens them through openExisting, which also rebuilds the
		/// pointer table.
		/// </summary>
		public bool update(bool isVersionA)
		{
			this.close();
			return this.openExisting(isVersionA);
		}

		/// <summary>
		/// In writable mode, FileMode.Create creates or truncates the rollback file, and the
		/// location file is then opened with read/write sharing. If either step fails, it returns
		/// false before the pointer table is built. Read-only mode skips both steps, only builds
		/// the pointer table and returns its openExisting result.
		/// </summary>
		public virtual bool openExisting(bool isVersionA)
		{
			//open rollback (location) data
			if (!isReadOnly)
			{
				try
				{
					rollbackFile = new FileStream(this.myRollback,FileMode.Create, FileAccess.Write, FileShare.None);
				}
				catch (Exception ex)
				{
					Logging.errMsg("could not open rollback file",ex);
					if (rollbackFile!=null)
					{
						rollbackFile.Close();
					}
					return false;
				}
			}

			//open location file
            try
            {
                if (!isReadOnly)
                {
                    locStream = new FileStream(this.myLocFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    locBuf = new BufferedStream(locStream, defaultBufferSizeLocation);
                }

            }
            catch (Exception ex)
            {
                Logging.errMsg("could not open loc file", ex);
                if (locBuf != null)
                {
                    locBuf.Close();
                }
                if (locStream != null)
                {
                    locStream.Close();
                }
                return false;
            }

			pointerTable = new MemoryHash(this.myFilePathAddressTable,this.myFilePathContent,this.isReadOnly);
			return pointerTable.openExisting(isVersionA);
		}

		public void close()
		{
			if (rollbackFile!=null)
			{
				this.rollbackFile.Close();
			}
			if (locBuf!=null)
			{
				this.locBuf.Close();
			}
			if (locStream!=null)
			{
				this.locStream.Close();
			}
			// The fields are nulled so that a later read-only read reopens the stream and repeated
			// close calls do nothing.
			this.locBuf=null;
			this.locStream=null;
			this.rollbackFile=null;
		}

		public void Dispose() 
		{
			close();
		}

		//returns the dirid of all locations whose pathentry is needed
		public uint[] getEntriesAll(LocationType type)
		{
			// Turns the type into a bucket range and asks the pointer table for the ids in it;
			// unknown types ask for bucket 0 only.
			byte fromMsb,toMsb;
			this.getFromToMsb(type,out fromMsb,out toMsb);
			return this.pointerTable.getEntriesAll(fromMsb,toMsb);
		}

		/// <summary>
		/// File-system locations span buckets 0 through 10 (see MathUtils.ticksToCrawlBucket); mail
		/// and web pages use their single buckets; other types get the range 0 to 0.
		/// </summary>
		private void getFromToMsb(LocationType type,out byte fromMsb,out byte toMsb)
		{
			switch (type)
			{
				case LocationType.FileSystem:
					fromMsb=MathUtils.minFileSystemBucket;
					toMsb=MathUtils.maxFileSystemBucket;
					break;
				case LocationType.OutlookEmail:
					fromMsb=LocationMgrBase.emailLocation;
					toMsb=LocationMgrBase.emailLocation;
					break;
				case LocationType.Url:
					fromMsb=LocationMgrBase.httpLocation;
					toMsb=LocationMgrBase.httpLocation;
					break;
				default:
					fromMsb=0;
					toMsb=0;
					break;
			}
		}

		public ArrayList getEntriesSubset(int thisIteration,int numSubdivides,int thisSubdivide)
		{
			return this.pointerTable.getEntriesSubset(thisIteration,numSubdivides,thisSubdivide);
		}

		/// <summary>
		/// Returns false when the table has no entry; otherwise splits the packed value into bucket
		/// and offset with the two masks.
		/// </summary>
		public bool getEntry(uint baseID,out uint pointer,out byte bucket)
		{
			bucket=0;
			pointer=0;
			if (this.pointerTable.getEntry(baseID,ref pointer))
			{
				bucket = (byte)((pointer & LocationMgrBase.maskBucket)>>28);
				pointer = pointer & LocationMgrBase.maskPointerLocation;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Loads the record for locID and returns only its container: a directory for file-system
		/// records, the folder for email records, or a URL address for web records.
		/// </summary>
		public bool readLocationDetail(uint locID,out GenericAddress container)
		{
			container = null;
			uint pointer;
			byte bucketByte;

			if (this.getEntry(locID,out pointer, out bucketByte))
			{
				byte[] oldLocation = null;
				// The returned count is the record length taken from its header, so a value below
				// 5 means the read failed or the header is missing.
				int bytesRead = this.readOldLocation(pointer,ref oldLocation,true);
				if (bytesRead<5)
				{
					return false;
				}
				// Byte 0 of every record holds its LocationType.
				LocationType locType=(LocationType)oldLocation[0];
				switch(locType)
				{
					case LocationType.FileSystem:
						return this.readDirectoryInfo(oldLocation,bytesRead,out container);
					case LocationType.OutlookEmail:
						return readEmailFolderInfo(oldLocation,bytesRead,out container);
					case LocationType.Url:
						return this.readUrlInfo(locID,oldLocation,bytesRead,out container);
					default:
						return false;
				}
			}
			else
			{
				return false;
			}
		}

        /// <summary>
        /// Works like readLocationDetail but resolves a single item inside the record.
        /// checkAccessible only matters for file-system records, where the file is also opened and
        /// a hash of its first block is returned in key. key stays null on every other path.
        /// </summary>
        public bool readContentInfo(uint locID, uint contentID, bool isFileNameID, bool checkAccessible, out GenericAddress adr, out GenericAddress container,out byte[] key)
		{
			adr = null;
			container= null;
            key = null;

			uint pointer;
			byte bucketByte;

			if (this.getEntry(locID,out pointer, out bucketByte))
			{
				byte[] oldLocation = null;
				int bytesRead = this.readOldLocation(pointer,ref oldLocation,true);
				if (bytesRead<5)
				{
					return false;
				}
				LocationType locType=(LocationType)oldLocation[0];
				switch(locType)
				{
					case LocationType.FileSystem:
                        if (!checkAccessible)
                        {

                            return readFileInfo(contentID, isFileNameID, oldLocation, bytesRead, out adr, out container);
                        }
                        else
                        {
                            return this.readFileInfoCheckAccess(locID, contentID, isFileNameID, oldLocation, bytesRead, out adr, out container,out key);
                        }                        
					case LocationType.OutlookEmail:
						return this.readEmailInfo(locID,contentID,isFileNameID,oldLocation,bytesRead,out adr, out container);
					case LocationType.Url:
						return this.readUrlInfo (locID,oldLocation,bytesRead, out adr);
					default:
						break;
				}
			}
			return false;
		}

        private bool readEmailFolderInfo(byte[] oldLocation, int bytesRead, out GenericAddress container)
        {
            container = null;
            try
            {
                // The reader logs its own parse failures inside its constructor and does not
                // rethrow them, so this catch only sees errors from building the folder address.
                LocationBufferOutlookReader lbr = new LocationBufferOutlookReader(ref oldLocation);
                container = lbr.getContainerFolder();
                return true;
            }
            catch (Exception ex)
            {                
                Logging.errMsg("get email folder failed",ex);
                return false;
            }
        }

		private bool readEmailInfo(uint dirID,uint contentID,bool isFileNameID,byte[] oldLocation,int bytesRead,out GenericAddress adr,out GenericAddress container) 
		{
			adr = null;
			container = null;
            // A fresh reader is built for each call, so ids removed through another reader are
            // still found here.
            LocationBufferOutlookReader lbr = new LocationBufferOutlookReader(ref oldLocation);
            return lbr.getAddress(contentID, isFileNameID, out adr, out container);
		}
        
        /// <summary>
        /// Resolves the file like readFileInfo and adds an access check cached per content id. A
        /// cached null means an earlier open failed, so it returns false without decoding. A cached
        /// hash is returned after the address is decoded again. Otherwise the file is opened for
        /// reading with ReadWrite sharing, up to Crypter.HashBlockSize bytes from its start are
        /// hashed with Crypter.getEncryptionHash, and the result is cached. Every open or read
        /// failure caches null, so that file is not retried for the life of this object.
        /// </summary>
        private bool readFileInfoCheckAccess(uint dirID, uint contentID, bool isFileNameID, byte[] oldLocation, int bytesRead, out GenericAddress adr, out GenericAddress container,out byte[] key)
        {
            adr = null;
            container = null;
            key = null;

            if (this.fileAvailable == null)
            {
                this.fileAvailable = new Hashtable();
            }
            else
            {
                if (this.fileAvailable.ContainsKey(contentID))
                {
                    if (this.fileAvailable[contentID] == null)
                    {
                        key=null;
                        return false;
                    }
                }
            }
            bool infoOK = readFileInfo(contentID, isFileNameID, oldLocation, bytesRead, out adr, out container);
            // An id that does not decode is not cached, so it is decoded again on the next call.
            if (!infoOK)
            {
                //invalid id: same as not reachable for later 
                key=null;
                return false;
            }
            if (this.fileAvailable.ContainsKey(contentID))
            {
                key = (byte[])this.fileAvailable[contentID];
                return true;
            }
            FileStream fs = null;
            try
            {
                fs = new FileStream(((AddressFileSystem)adr).filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (this.hashBuffer == null)
                {
                    this.hashBuffer = new byte[Crypter.HashBlockSize];
                }
                // A file shorter than the buffer hashes only the fileBytesRead bytes; an empty
                // file hashes zero bytes.
                int fileBytesRead = fs.Read(this.hashBuffer, 0, this.hashBuffer.Length);
                key = Crypter.getEncryptionHash(this.hashBuffer, 0, fileBytesRead);
                this.fileAvailable.Add(contentID, key);
                return true;
            }
            catch (System.UnauthorizedAccessException)
            {
                key=null;
                this.fileAvailable.Add(contentID, null);
                return false;
            }
            catch (System.IO.FileNotFoundException)
            {
                key = null;
                this.fileAvailable.Add(contentID, null);
                return false;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                key = null;
                this.fileAvailable.Add(contentID, null);
                return false;
            }
            catch (System.IO.IOException)
            {
                key = null;
                this.fileAvailable.Add(contentID, null);
                return false;
            }
            catch (Exception ex)
            {
                key = null;
                Logging.errMsg("other error occurred while trying to access file", ex);
                this.fileAvailable.Add(contentID, null);
                return false;
            }
            finally
            {
                if (fs!=null)
                {
                    fs.Close();
                }
            }
        }

		/// <summary>
		/// File-system records hold the entry table start in bytes 5-8, its end in 9-12, the base
		/// offset of the file-name area in 13-16 and the directory path length in 17-18. The UTF-8
		/// directory path follows from byte 19, relative to baseDir. A record of 19 bytes or fewer
		/// has no path and is rejected.
		/// </summary>
		private bool readDirectoryInfo(byte[] oldLocation,int bytesRead,out GenericAddress container)
		{
			container=null;
			try
			{
				if (bytesRead <=19)
				{
					return false;
				}
				string dirpath;
				int lendir = oldLocation[17]*256 + oldLocation[18];
				UTF8Encoding oEncd = new System.Text.UTF8Encoding();
				dirpath = oEncd.GetString(oldLocation,19,lendir);
				dirpath = new Uri(baseDir,dirpath).LocalPath;

				container = new AddressFileDir(dirpath);
				return true;
			}
			catch (Exception ex)
			{
				Logging.errMsg("could not read dir info",ex);
				return false;
			}
		}

		/// <summary>
		/// Web records hold the URL as UTF-8 from byte 5 to the record's declared end, and at least
		/// two URL bytes are required. The strict encoding throws on invalid bytes, which is
		/// reported as false.
		/// </summary>
		private bool readUrlInfo(uint locID,byte[] oldLocation,int bytesRead, out GenericAddress adr)
		{
			try
			{
				adr=null;
				if (bytesRead <=6)
				{
					return false;
				}
				UTF8Encoding oEncoding = new System.Text.UTF8Encoding(false,true);
				string uri = oEncoding.GetString(oldLocation,5,bytesRead-5);
				adr = new AddressUrl(uri);
				return true;
			}
			catch (Exception ex)
			{
				Logging.errMsg("could not decode url",ex);
				adr=null;
				return false;
			}
		}

		/// <summary>
		/// Scans the 12-byte entries between pos and last for contentID. Bytes 0-3 of an entry are
		/// the file-name id, 4-7 the content id, and 8-11 the name offset relative to
		/// filenameoffset; isFileNameID selects which id is compared. The name runs from that
		/// offset up to StringUtils.filenameEndChar or the record end. For example, pos 100 and
		/// last 136 give three entries, the second at bytes 112-123.
		/// </summary>
		private bool readFileInfo(uint contentID,bool isFileNameID,byte[] oldLocation,int bytesRead,out GenericAddress adr,out GenericAddress container) 
		{
			adr = null;
			container = null;
			if(bytesRead <=19)
			{
				return false;
			}

			int pos,last;
			string filename,dirpath;
			pos  = (oldLocation[5]<<24)
				+ (oldLocation[6]<<16)
				+ (oldLocation[7]<<8) + oldLocation[8];
			last = (oldLocation[9]<<24)
				+ (oldLocation[10]<<16)
				+ (oldLocation[11]<<8) + oldLocation[12];
			int filenameoffset = (oldLocation[13]<<24)
				+ (oldLocation[14]<<16)
				+ (oldLocation[15]<<8) + oldLocation[16];

			int lendir = oldLocation[17]*256 + oldLocation[18];
			UTF8Encoding oEncd = new System.Text.UTF8Encoding();
			dirpath = oEncd.GetString(oldLocation,19,lendir);
            dirpath = new Uri(baseDir, dirpath).LocalPath;

			int nrEntries = (last-pos)/12;		// 12 chars/entry
			// Split big-endian so each byte can be compared directly with the stored bytes.
			byte b0 = (byte)(contentID>>24);
			byte b1 = (byte)((contentID>>16)& 0xFF);
			byte b2 = (byte)((contentID>>8) & 0xFF);
			byte b3 = (byte)(contentID&0xFF);

			for(int i=0;i<nrEntries;i++) 
			{
                byte bt0, bt1, bt2, bt3;
                if (!isFileNameID)
                {
                    bt0 = oldLocation[pos + i * 12 + 4];
                    bt1 = oldLocation[pos + i * 12 + 5];
                    bt2 = oldLocation[pos + i * 12 + 6];
                    bt3 = oldLocation[pos + i * 12 + 7];
                }
                else
                {
                    bt0 = oldLocation[pos + i * 12];
                    bt1 = oldLocation[pos + i * 12+1];
                    bt2 = oldLocation[pos + i * 12+2];
                    bt3 = oldLocation[pos + i * 12+3];
                }
                if (b0 == bt0 && b1 == bt1 && b2 == bt2 && b3 == bt3)
                {
                    int filenameloc = (oldLocation[pos + i * 12 + 8] << 24)
                        + (oldLocation[pos + i * 12 + 9] << 16)
                        + (oldLocation[pos + i * 12 + 10] << 8)
                        + oldLocation[pos + i * 12 + 11];

                    int endname = filenameoffset + filenameloc;
                    while (endname < bytesRead && oldLocation[endname] != StringUtils.filenameEndChar)
                        endname++;
                    filename = oEncd.GetString(oldLocation, filenameoffset + filenameloc, endname - (filenameoffset + filenameloc));

                    adr = new AddressFileSystem(dirpath, filename);
                    container = new AddressFileDir(dirpath);
                    return true;
                }
            }
			return false;
		}
	
		/// <summary>
		/// Opens the location file once for shared reading; later calls reuse it until close clears
		/// the fields.
		/// </summary>
		private bool openReadonlyStream()
		{
			try
			{
				if (locStream == null)
				{
					locStream = new FileStream(this.myLocFile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
					locBuf = new BufferedStream(locStream,defaultBufferSizeLocation);
				}
				return true;
			}
			catch (Exception ex)
			{
				Logging.errMsg("could not open abstract stream",ex);
				return false;
			}
		}

		/// <summary>
		/// Seeks to pointerLoc and reads one 4096-byte block into bufferLocation, creating the
		/// array when it is null. Bytes 1-4 of the header give the record length. When that length
		/// exceeds a block and readMoreThanOneBlock is set, a larger array replaces the caller's
		/// through ref and the whole record is read again from its start. For example, a length of
		/// 10000 gives a new 10000-byte array. The return value is the header length, not the count
		/// read, and 0 on any failure.
		/// </summary>
		public  int readOldLocation(uint pointerLoc,ref byte[] bufferLocation, bool readMoreThanOneBlock)
        {
			//check if readonly and if stream is open...
			if (isReadOnly)
			{
				if (!this.openReadonlyStream())
				{
					return 0;
				}
			}
			// In writable mode locBuf must already be open from openExisting; otherwise the seek
			// throws and 0 is returned.
			if (bufferLocation==null)
			{
				bufferLocation=new byte[blockSizeHD];
			}
			try
			{
				//read packet header to retrieve info about following data
				locBuf.Seek(pointerLoc,SeekOrigin.Begin);
				int bytesRead=locBuf.Read(bufferLocation,0,LocationMgrBase.blockSizeHD);
				int packetLen = ((bufferLocation[1] << 24)
					+(bufferLocation[2] << 16)
					+(bufferLocation[3] << 8)
					+bufferLocation[4]
					);
				if (packetLen >blockSizeHD)
				{
					if (readMoreThanOneBlock)
					{
						if (bufferLocation.Length<packetLen)
						{
							bufferLocation=new byte[packetLen];
						}
						locBuf.Seek(pointerLoc,SeekOrigin.Begin);
						bytesRead = locBuf.Read(bufferLocation,0,packetLen);
					}
				}
                
                return packetLen;
            }
            catch (Exception ex)
            {
                Logging.errMsg("could not update dir ",ex);
                return 0;
            }
		}

	}
}
