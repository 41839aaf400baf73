/*
 * Writes location data for an index and keeps what is needed to undo a broken change. Bytes go
 * through a buffered stream over the location file. Rollback entries recording a position, a
 * length and the old bytes are appended to a rollback file, which rollback replays. Each base ID
 * maps in a pointer table to a 28-bit location position tagged with a 4-bit bucket. For the
 * IeCache location type, a second file also maps cache IDs to location IDs; it is copied to a
 * ".bak" file before each persist and restored from that copy by rollback. createNew or
 * openExisting must run before writing or inserting, and persist closes the streams and saves the
 * pointer table.
 */
using System;
using Synopsis.Globals;
using System.IO;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// writeable locationmgr
    /// </summary>
    public class LocationMgrWriter : LocationMgrBase
    {
        /// <summary>
        /// Decides in createNew and openExisting whether the IE-cache reader and writer are
        /// created.
        /// </summary>
        LocationType myLocType;

        string myLocFileIE;
        /// <summary>
        /// Backup path of the IE map, derived once in the constructor through getIeBackupFile.
        /// </summary>
        string myLocFileIEbackup;

        /// <summary>
        /// Collects cache-ID to location-ID entries that persist writes to the IE map file.
        /// </summary>
        LocationBufferIeCacheWriter locIEwriter;
        /// <summary>
        /// Reads the existing IE map; it exists only after openExisting for the IeCache type.
        /// </summary>
        LocationBufferIeCacheReader locIEreader;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="locFile"></param>
        /// <param name="filePathAddressTable"></param>
        /// <param name="filePathContent"></param>
        /// <param name="filePathRollback"></param>
        /// <param name="readOnly"></param>
        public LocationMgrWriter(LocationType locType, string locFile, string filePathAddressTable,
            string filePathContent, string filePathRollback, bool readOnly, string locFileIE)
            : base(locFile, filePathAddressTable, filePathContent, filePathRollback, readOnly)
        {
            this.myLocType = locType;

            this.myLocFileIE = locFileIE;
            this.myLocFileIEbackup = getIeBackupFile(myLocFileIE);
        }

        /// <summary>
        /// Appends ".bak" in the same directory; for example, a map file locie.bin gets the backup
        /// locie.bin.bak.
        /// </summary>
        public static string getIeBackupFile(string locFileIE)
        {
            return Path.Combine(Path.GetDirectoryName(locFileIE),
                Path.GetFileName(locFileIE) + ".bak");
        }

        /// <summary>
        /// Copies the backup over the IE map and deletes the backup. A missing backup counts as
        /// success, because persist only makes one when a map file existed.
        /// </summary>
        private bool rollbackIELoc()
        {
            try
            {
                if (File.Exists(myLocFileIEbackup))
                {
                    File.Copy(myLocFileIEbackup, myLocFileIE, true);
                    File.Delete(myLocFileIEbackup);
                }
                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not rollback IE lock", e);
                return false;
            }
        }

        //rollback partially aborted change. uh.
        public new bool rollback()
        {
            //1. not exist ok;
            try
            {
                // No rollback file means there is nothing to undo. Because this method is declared
                // with new, a call made through a LocationMgrBase reference runs the base
                // rollback, not this one.
                if (!File.Exists(this.myRollback))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("Could not test for rollback file", e);
                return false;
            }

            FileStream aRollback = null;

            // The IE map is restored first; if that fails, the location file is left untouched.
            if (!rollbackIELoc())
            {
                return false;
            }

            try
            {
                aRollback = new FileStream(myRollback, FileMode.Open, FileAccess.Read, FileShare.None);

                // The location file is opened without a buffer, so each restored entry is written
                // straight at its position.
                this.locStream = new FileStream(myLocFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                byte[] headerField = new byte[8];
                byte[] contentField = new byte[65536];

                // Each entry is an 8-byte header (position BE4, length BE4) followed by the old
                // bytes; the loop stops when a full header can no longer be read, which includes a
                // clean end of file.
                int read = aRollback.Read(headerField, 0, 8);
                while (read == 8)
                {
                    int streamPos = (headerField[0] << 24) + (headerField[1] << 16) + (headerField[2] << 8)
                        + headerField[3];
                    int length = (headerField[4] << 24) + (headerField[5] << 16) + (headerField[6] << 8)
                        + headerField[7];
                    // An entry longer than 16 MB only triggers a warning; it is still read and
                    // applied.
                    if (length > 1 << 24)
                    {
                        Logging.warnMsg("Rollback length read very high" + length.ToString(), null);
                    }
                    // The content buffer starts at 64 KB and grows to the largest entry seen.
                    if (length > contentField.Length)
                    {
                        contentField = new byte[length];
                    }
                    // A short content read stops the rollback with false; entries already applied
                    // stay written.
                    read = aRollback.Read(contentField, 0, length);
                    if (read != length)
                    {
                        Logging.errMsg("Attempt to read rollback content, but entry not long enough, can't rollback",null);
                        return false;
                    }
                    // Old bytes go back to their recorded position in file order, so when two
                    // entries cover the same range the later one wins.
                    this.locStream.Seek(streamPos, SeekOrigin.Begin);
                    this.locStream.Write(contentField, 0, length);
                    read = aRollback.Read(headerField, 0, 8);
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("Err in rollback", e);
                if (aRollback != null)
                {
                    aRollback.Close();
                }
                if (locStream != null)
                {
                    locStream.Close();
                }
                return false;
            }
            finally
            {
                Logging.infoMsg("rollback performed in file locations",null);
                if (aRollback != null)
                {
                    aRollback.Close();
                }
                if (locStream != null)
                {
                    locStream.Close();
                }
            }
            return true;
        }


        /// <summary>
        /// Opens through the base class; for IeCache, the reader loads the existing map and a fresh
        /// writer is made for new entries.
        /// </summary>
        public override bool openExisting(bool isVersionA)
        {
            if (!base.openExisting(isVersionA))
            {
                return false;
            }
            if (myLocType == LocationType.IeCache)
            {
                locIEwriter = new LocationBufferIeCacheWriter();
                locIEreader = new LocationBufferIeCacheReader(myLocFileIE);
            }
            else
            {
                locIEwriter = null;
                locIEreader = null;
            }
            return true;
        }

        public bool createNew()
        {
            // Starts an empty pointer table over the address-table and content paths.
            this.pointerTable = new MemoryHash(myFilePathAddressTable, this.myFilePathContent, isReadOnly);
            pointerTable.createNew();

            try
            {
                // FileMode.Create truncates any existing location file.
                this.locStream = new FileStream(myLocFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                this.locBuf = new BufferedStream(this.locStream, defaultBufferSizeLocation);
            }
            catch (Exception e)
            {
                if (locBuf != null)
                {
                    locBuf.Close();
                }
                if (locStream != null)
                {
                    locStream.Close();
                }
                Logging.errMsg("could not create LocationMgr", e);
                return false;
            }

            if (myLocType == LocationType.IeCache)
            {
                locIEwriter = new LocationBufferIeCacheWriter();
                // No reader is made for a new store, so getIeCacheEntry and getRemainingIds return
                // false until the store is opened with openExisting.
                locIEreader = null;
            }
            else
            {
                locIEwriter = null;
                locIEreader = null;
            }

            return true;
        }

        /// <summary>
        /// Steps in order: close the rollback file, back up and rewrite the IE map (IeCache only),
        /// close the location streams, then persist the pointer table, whose result is returned. An
        /// IE map failure calls close() and returns false before the pointer table is saved.
        /// </summary>
        public bool persist(bool isVersionA)
        {
            try
            {
                if (this.rollbackFile != null)
                {
                    this.rollbackFile.Close();
                }

                if (locIEwriter != null)
                {
                    try
                    {
                        if (File.Exists(this.myLocFileIE))
                        {
                            // The backup is taken before FileMode.Create below truncates the map,
                            // so rollbackIELoc can restore the old map if the write fails partway.
                            File.Copy(this.myLocFileIE, myLocFileIEbackup, true);
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.errMsg("could not make backup of locfileIE", e);
                        close();
                        return false;
                    }

                    FileStream fs = null;
                    try
                    {
                        fs = new FileStream(this.myLocFileIE, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                        if (!locIEwriter.writeToStream(fs))
                        {
                            Logging.errMsg("could not write data to locfileie", null);
                            fs.Close();
                            fs = null;
                            close();
                            return false;
                        }
                        fs.Close();
                        fs = null;
                    }
                    catch (Exception e)
                    {
                        Logging.errMsg("could not persist locfileIE", e);
                        close();
                        return false;
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Close();
                        }
                    }
                }
                
                // locBuf is closed first so its buffered bytes reach the location file before
                // locStream closes.
                if (locBuf != null)
                {
                    locBuf.Close();
                }
                if (locStream != null)
                {
                    locStream.Close();
                }                

                return this.pointerTable.persist(isVersionA);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not persist location mgr", e);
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
        }

        /// <summary>
        /// The stored value packs the bucket into the top 4 bits and the pointer into the low 28.
        /// For example, bucket 3 and pointer 0x100 give 0x30000100.
        /// </summary>
        public void insertPointer(uint baseID, uint pointer, byte bucket)
        {
            // maskPointerLocation is 2^28-1. Values out of range are logged and dropped rather than stored
            // corrupted.
            if (bucket >= 16 ||
                pointer > maskPointerLocation)
            {
                Logging.errMsg("severe err, bucket too large or pointer too large" + bucket.ToString()+" "+pointer.ToString(),null);
                return;
            }
            this.pointerTable.insertPointer(baseID, pointer + ((uint)bucket << (32 - 4)));
        }

        /// <summary>
        /// The limit 268435456 is 2^28, the largest position a 28-bit pointer in insertPointer can
        /// hold; it is checked after the seek.
        /// </summary>
        public void setPosition(long pos)
        {
            this.locBuf.Seek(pos, SeekOrigin.Begin);
            if (locBuf.Position >= 268435456L)
            {
                throw new Exceptions.ExceptionIndexer("Overflow in location buffer, more than 28 bits used", null);
            }
        }

        /// <summary>
        /// Moves to the end of the location data so later writes append.
        /// </summary>
        public void setPositionEnd()
        {
            this.setPosition(this.locBuf.Length);
        }

        /// <summary>
        /// The BufferedStream position counts bytes still in its buffer, so it is where the next
        /// write lands.
        /// </summary>
        public long getPosition()
        {
            return locBuf.Position;
        }

        /// <summary>
        /// Write errors are logged and passed on, so callers do not go on as if the data were written.
        /// </summary>
        public void write(byte[] content, int from, int len)
        {
            try
            {
                locBuf.Write(content, from, len);
            }
            catch (Exception e)
            {
                Logging.errMsg("error writing buffer in LocationMgr" + from.ToString() +" " +
                    len.ToString() + " " + content.Length.ToString(), e);
                throw;
            }
        }

        /// <summary>
        /// Writes one entry in the layout rollback reads: position and length as big-endian 4-byte
        /// values, then the bytes. rollbackHeader is reused across calls, rollbackFile must already
        /// be open, and each entry is flushed as it is written.
        /// </summary>
        public void writeRollback(int streamPos, byte[] content, int from, int len)
        {
            if (rollbackHeader == null)
            {
                rollbackHeader = new byte[8];
            }
            rollbackHeader[0] = (byte)(streamPos >> 24);
            rollbackHeader[1] = (byte)((streamPos >> 16) & 255);
            rollbackHeader[2] = (byte)((streamPos >> 8) & 255);
            rollbackHeader[3] = (byte)(streamPos & 255);

            rollbackHeader[4] = (byte)(len >> 24);
            rollbackHeader[5] = (byte)((len >> 16) & 255);
            rollbackHeader[6] = (byte)((len >> 8) & 255);
            rollbackHeader[7] = (byte)(len & 255);

            this.rollbackFile.Write(rollbackHeader, 0, 8);
            
            this.rollbackFile.Write(content, from, len);

            this.rollbackFile.Flush();
        }

        /// <summary>
        /// Removes only the pointer-table entry; the bytes in the location file stay.
        /// </summary>
        public bool removeEntry(uint baseID)
        {
            return this.pointerTable.removeEntry(baseID);
        }

        // checks if cache ID has been intered before (in locMgr)
        public bool getIeCacheEntry(uint cacheID, bool setSeenMarker, out uint locationID)
        {
            // Without a reader (another location type, or a store made with createNew), every
            // cache ID reads as not seen, with locationID 0.
            if (locIEreader == null)
            {
                locationID = 0;
                return false;
            }
            return locIEreader.getSynId(cacheID, setSeenMarker, out locationID);
        }

        //called everytime we insert.
        public void insertIeCacheEntry(uint cacheID, uint locationID)
        {
            // Only valid for the IeCache type after createNew or openExisting; for other types
            // locIEwriter is null.
            locIEwriter.addEntry(cacheID, locationID);
        }

        /// <summary>
        /// Returns the reader's remaining IDs, or false with both arrays null when there is no
        /// reader.
        /// </summary>
        public bool getRemainingIds(out uint[] contentIDs, out uint[] locIds)
        {
            if (locIEreader == null)
            {
                contentIDs = null;
                locIds = null;
                return false;
            }
            return locIEreader.getRemainingSynIds(out contentIDs, out locIds);
        }

    }
}
