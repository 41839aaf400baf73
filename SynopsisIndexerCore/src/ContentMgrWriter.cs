/*++
Module Name:

    ContentMgrWriter

Abstract:

    Contains methods for writing and updating the content management system. There are 
    two data structures in use to store all the meta data for each file.  One data structure
    is a hash table, that stores the content ID as a key and uses extensible hashing to
    locate a block of data in a file.  The hash table file only stores fixed length data;
    it is accessed with the ContentMgrReader.getEntry method.  The second datastructure is
    a contigous block of data that stores any variable length structures, such as a list of
    file locations for a given content ID. These variable length structures are accessed by
    the ContentMgrReader.getProperties method.  Both data structures are stored in the same
    file, which by convention is called addressTable.bin.  The second file, called content.bin,
    just contains one large contigous block of data which holds all the constant length and 
    variable length metadata for the content IDs.

    Data Structure layout in the address file:
    The data structure is indexed by the lower 12 bits of the contentID (called adrNum), which
    are accessed with a mask of 0x00000fff.  The lower 12 bits are an array of 4096 entries
    with each entry being 24 bits wide.  The upper 12 bits of the 24 bit value are an index
    to an array of 256 byte blocks within the content.bin file.  The lower 12 bits of the 24 bit
    number are not really needed in this file, but get duplicated here because of the implementation
    of extensible hashing.   In extensible hashing the key is used to locate an index to the
    array of data blocks.  In the traditional implementation you get the index by extracting bits stored
    in the block and shifting by a certain number of bits until you get the right bits.  This
    hash implementation avoids a conditional branch followed by a lot of shift and compare logic by
    simply making a copy of the index into each neighboring entry it represents.  For example
    let's say the entire address table is represented by just two bits, 00 and 11, and each bit
    has an index into the block array; index 0 and index 1.  When you make a write of a new
    entry into the hash table, it must be inserted into the block  array pointed to by the index.
    But if the block is full, a split must occur, which means a new block must be available, and that
    requires a new index.  To support the new entry, without requiring extra branches and logic
    to shift the bits to determine the address index, we simply make the index into a graph structure.
    Suppose index 0 is full and we must split,  and suppose there is an empty block at index 2.  We
    reallocate both the address space and the array space so that there are room for all four entries.
    In the address table array we reallocate the address space to be 4 entries instead of two
    entries - the first two entries are as originally said -they point to index 0.  We make a copy of 
    these address into the expanded array, which is now 4 entries.  The last two entries, those with
    index 2, we assign to index 2, which is our new block.  Now since the block of index 0 was
    full, the split caused its entries to get redistributed between block index 0 and block
    index 2.  All entries that were to the left of some bit will remain in index 0.  So, we went
    from an address of 00 to entries of 000 and 001 pointing to block0.  All entries to the
    right of some bit will be moved to block index 2.  This causes 100 and 101 to become an
    address to point block2.  So the array which had two entries 00 and 11 which pointed to the
    blocks 0 and 1, now becomes an address with 4 entries that point graphically to three blocks,
    000 & 001 to block0, 010 & 011 to block index 1, and 100 & 101 to block index 2.  Let's suppose
    the score of block 1 should have been a 2 initially -it had score 3 and had to split.  The array
    address is now an index to a a structure with scores 2, 2, 2.  If for example new entries
    are all being added, just in the right half of the block - block index 2 might become full.
    In that case it must be shifted, and a new block must be allocated indexed with 4.  The
    address array is changed to support the new address as well.  100 & 101 become 1000 & 1001
    and point to block 2, while 1010 & 1011 become a new address to 'block' 4.  Each entry in
    the address table thus becomes 3 bytes wide; 12 bits used for the index into the array, and
    12 bits used for the start of the array block, plus 4 bits that were originally just an index
    to the block.  The extra 4 bits in the block area are the score, which tells how far to shift
    over when checking bits. The 12 least significant bits of the pointer to the block are duplicates
    of the index because when reallocation occurs, the index shifts to the left by one bit, forcing
    the insert of one bit on the right.  To avoid the need to calculate and compare values we make
    that right bit exactly the same as it was, even if it is incorrect, because it will later on be set
    correctly when a block split occurs again.
    It is important to note that the left most bit is stored in the least significant bit of the
    index.  For example if the address array addressed 100 entries, it would not address a range of
    of 0-99.  Instead it would first set the bit from 0000-0111, then when the bit changed the next
    series of bits preceeded by the most significant bit, so the range would be 1000-1111
    For example following is a list of the first few entries in an address array, where x means any
    bit.  The ranges of entries are listed to the left for reference.
    0000 0xxx - all adrs < xx00
    0010 0xxx - all adrs < xx01 but > xx00
    0100 0xxx - all adrs < xx10 but > xx01
    0110 0xxx - all adrs < xx11 but > xx10
    1000 0xxx - all adrs > xx11.
    The most significant bit creates a perpetual offset, which if offset used instead as a 16 bit
    shorter (14bit maximum) data structure, could be read as 0000-0001,0010-0011,0100-0101,0110-0111,
    1000-1001,1010-1011.  Thus the MSB as an offset just simply always adds to the starting bit
    range.

--*/

using System;
using System.IO; 
using Synopsis.Globals;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Class creates an extensible hashing table by writing the two key files
    /// AddressTable and content.  While reading is accomplished from ContentMgrReader().
    /// 
    /// Extensible hashing is described in the Db2 administration volume, but 
    /// basically, it calculates a hashed number based on a key.  The hashed number
    /// is used to find the block it belongs to.
    /// 
    /// The idea is that the content will be moved about from block to block as the components
    /// of the hashed number can be used to quickly address the locations and store them. 
    /// </summary>
    public class ContentMgrWriter : ContentMgrBase
    {
        /// <summary>
        /// Constructor just sets the paths of the files and does not open file.  The file is opened
        /// by either create() or read() which reads in an existing file.
        /// </summary>
        /// <param name="filePathAddressTable">AddressTable.bin</param>
        /// <param name="filePathContent">content.bin</param>
        /// <param name="readOnly"></param>
        public ContentMgrWriter(string filePathAddressTable, string filePathContent, bool readOnly)
            : base(filePathAddressTable, filePathContent, readOnly) { }

        /// <summary>
        /// Opens the files for write access and writes both the address table
        /// and the blocks.  Only the part of the blocks array that is in use
        /// is written.
        /// </summary>
        /// <returns>True if success, false if writing failed.</returns>
        public bool persist(bool isVersionA)
        {
            FileStream f = null;

            // Write out the address table
            try
            {
                // Writes to the path that versionPath gives for isVersionA. OpenOrCreate does not
                // truncate, so an existing file that is longer than what is written keeps its old
                // trailing bytes.
                f = new FileStream(StringUtils.versionPath(this.pathAddress, isVersionA), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                f.Write(this.addressTable, 0, addressTable.Length);
                f.Close();
            }
            catch (Exception e)
            {
                // On failure the method returns false, and the content file is not written.
                Logging.errMsg("Err in persist address", e);
                if (f != null)
                {
                    f.Close();
                }
                f = null;
                return false;
            }
            finally
            {
                if (f != null)
                {
                    f.Close();
                }
            }
            f = null;

            // Write out the content
            try
            {
                f = new FileStream(StringUtils.versionPath(this.pathContent, isVersionA), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                // firstFree block is actually just a block count
                f.Write(this.blocks, 0, (int)firstFreeBlock * 256);
                f.Close();
            }
            catch (Exception e)
            {
                // The address table was already written when this fails, so the two files on disk
                // can be out of step.
                Logging.errMsg("Err in persist content", e);
                if (f != null)
                {
                    f.Close();
                }
                f = null;
                return false;
            }
            finally
            {
                if (f != null)
                {
                    f.Close();
                }
            }

            return true;
        }

        private int getAddtlContentLen(int contentType, int numLocs)
        {
            if (contentType == (int)ContentType.FILENAME_ONLY)
            {
                // Each location takes 4 bytes. Filenames (type 0) carry only locations. Types with
                // the 8 bit set, types 4, 6, 7, 1 and 3 carry two more bytes after the locations,
                // which are the file size bytes written by insertFileGeneric or the last two bytes
                // written by insertEmail. E-mail addresses (type 2) get 0.
                return numLocs * 4;
            }
            else if (((contentType & 8) != 0) ||
                (contentType == (int)ContentType.FIREFOXHISTORY) ||
                (contentType == (int)ContentType.PICASA_FILE) || (contentType == (int)ContentType.PIC_FILE))
            {
                return numLocs * 4 + 2;
            }
            else if (contentType == (int)ContentType.EMAIL_MESSAGE || contentType == (int)ContentType.EMAIL_FILE)
            {
                return numLocs * 4 + 2;
            }
            return 0;
        }

        /// <summary>
        /// Returns the block number where the contentID should be found at.
        /// </summary>
        /// <param name="contentID"></param>
        /// <returns></returns>
        private int blockNumFromID(uint contentID)
        {
            // mask keeps the low globalDepth bits of the id. createNew sets it to 0xfff, and each
            // doubling extends it by one bit.
            uint adrNum = contentID & mask;
            int tableAdr = (int)adrNum * 3;
            // The table entry is 3 bytes wide, so slot n starts at n * 3. The 24-bit block number
            // is read big-endian.
            return (addressTable[tableAdr] << 16) + (addressTable[tableAdr + 1] << 8)
                    + addressTable[tableAdr + 2];
        }

        public void updateDate(uint contentID, DateTime aDate)
        {
            int checkPos = 0;
            int blockAdr = 0;

            if (getEntryStartpos(contentID, ref checkPos, ref blockAdr))
            {
                // The stored date is the low nibble of entry byte 3 plus bytes 4 and 5.
                DateTime date = MathUtils.byteToDate((byte)(this.blocks[checkPos + 3] & 0x0f),
                    this.blocks[checkPos + 4], this.blocks[checkPos + 5]);
                // The date only moves forward; an older or equal date leaves the entry unchanged.
                if (date.Ticks < aDate.Ticks)
                {
                    byte bDate = 0, bMonth = 0, bYear = 0;
                    MathUtils.dateToByte(aDate, ref bDate, ref bMonth, ref bYear);
                    // Keeps the high nibble, which is the location count, and replaces only the
                    // date nibble.
                    this.blocks[checkPos + 3] = (byte)((blocks[checkPos + 3] & 0xf0) + bDate);
                    this.blocks[checkPos + 4] = bMonth;
                    this.blocks[checkPos + 5] = bYear;
                }
            }
            else
            {
                Logging.warnMsg("Attempt to update date, but content not found ");
            }
        }

        public void removeLocation(uint contentID, byte[] locs)
        {
            byte numLocations = 0, dateByte = 0, numAttach = 0, monthByte = 0, yearByte = 0;
            byte contentType = 0;
            int addtlContentStart = 0;
            bool hasData = false;

            if (!getEntry(contentID, ref dateByte, ref monthByte, ref yearByte,
                          ref contentType, ref numLocations, ref hasData, ref addtlContentStart, ref numAttach))
            {
                Logging.warnMsg("attempt to remove location, but content ID not found");
                return;
            }
            if (!ContentUtils.hasLocation(contentType))
            {
                Logging.warnMsg("attempt to remove location, but content Type has no locations, so skipped");
                return;
            }
            if (numLocations == 0)
            {
                Logging.warnMsg("attempt to remove location, but no locations present");
                return;
            }

            bool locsFound = false;
            int locIndex = 0;
            while (locIndex < numLocations && !locsFound)
            {
                // A location is matched on exactly its 4 bytes; only locs[0..3] are compared, so a
                // single location is removed per call.
                if ((this.blocks[addtlContentStart + locIndex * 4 + 0] == locs[0])
                      && (this.blocks[addtlContentStart + locIndex * 4 + 1] == locs[1])
                      && (this.blocks[addtlContentStart + locIndex * 4 + 2] == locs[2])
                      && (this.blocks[addtlContentStart + locIndex * 4 + 3] == locs[3]))
                {
                    locsFound = true;
                }
                else
                {
                    locIndex++;
                }
            }

            if (locsFound)
            {
                int oldAddtlSize = getAddtlContentLen(contentType, numLocations);
                int newAddtlSize = getAddtlContentLen(contentType, numLocations - 1);

                byte[] newAddtlContent = null;
                if (newAddtlSize > 0)
                {
                    // skip the location removed
                    newAddtlContent = new byte[newAddtlSize];
                    int newAddtlIndex = 0;
                    // Copies the additional content minus the 4 bytes of the matched location,
                    // including the 2 trailing bytes where the type has them. For example, 3
                    // locations of type 8, removing index 1: bytes 0-3 and 8-13 are kept, giving
                    // 10 bytes.
                    for (int i = 0; i < locIndex * 4; i++)
                    {
                        newAddtlContent[newAddtlIndex] = this.blocks[addtlContentStart + i];
                        newAddtlIndex++;
                    }
                    for (int i = (locIndex + 1) * 4; i < oldAddtlSize; i++)
                    {
                        newAddtlContent[newAddtlIndex] = this.blocks[addtlContentStart + i];
                        newAddtlIndex++;
                    }
                }

                // The entry is removed and inserted again because its additional content changes
                // length.
                if (!deleteEntry(contentID))
                {
                    Logging.errMsg("severe logical error, try to delete contentID, but could not");
                }
                int blockNum = this.blockNumFromID(contentID);
                // Only the upper 24 bits of the id are stored. Insertion is retried after each
                // split, and the block number is looked up again because a split can move this
                // id's address to the new block.
                while (!insertNewEntry(this.blocks, blockNum, (byte)(contentID >> 24), (byte)(contentID >> 16 & 0xff), (byte)(contentID >> 8 & 0xff),
                        dateByte, monthByte, yearByte, contentType, (byte)(numLocations - 1), (newAddtlSize > 0), newAddtlContent, numAttach))
                {
                    this.splitBlock(blockNum, contentID & mask);
                    blockNum = this.blockNumFromID(contentID);
                }
            }
        }

        public void addLocation(uint contentID, byte[] locs)
        {
            byte numLocations = 0, dateByte = 0, monthByte = 0, yearByte = 0;
            byte contentType = 0;
            byte numAttach = 0;
            int addtlContentStart = 0;
            bool hasData = false;

            if (!getEntry(contentID, ref dateByte, ref monthByte, ref yearByte,
                          ref contentType, ref numLocations, ref hasData, ref addtlContentStart, ref numAttach))
            {
                Logging.warnMsg("attempt to add location, but content ID not found");
                return;
            }
            if (!ContentUtils.hasLocation(contentType))
            {
                Logging.warnMsg("attempt to add location, but content Type has no locations, so skipped");
                return;
            }
            // The location count must fit the 4-bit field; a call that would exceed 15 is dropped
            // without a message.
            if (numLocations + locs.Length / 4 > 15)
            {
                return;
            }

            int oldAddtlSize = getAddtlContentLen(contentType, numLocations);
            // New locations go in front, and the old additional content follows unchanged. Any
            // trailing size bytes therefore stay at the end, and the count grows by locs.Length /
            // 4.
            byte[] newAddtlContent = new byte[oldAddtlSize + locs.Length];
            for (int i = 0; i < locs.Length; i++)
            {
                newAddtlContent[i] = locs[i];
            }
            if (hasData)
            {
                for (int i = 0; i < oldAddtlSize; i++)
                {
                    newAddtlContent[i + locs.Length] = this.blocks[addtlContentStart + i];
                }
            }

            // delete the old entry and re-add.
            if (!deleteEntry(contentID))
            {
                Logging.errMsg("severe logical error, try to delete contentID, but could not");
            }
            int blockNum = this.blockNumFromID(contentID);
            while (!insertNewEntry(this.blocks, blockNum, (byte)(contentID >> 24), (byte)(contentID >> 16 & 0xff), (byte)(contentID >> 8 & 0xff),
                    dateByte, monthByte, yearByte, contentType, (byte)(numLocations + locs.Length / 4), true, newAddtlContent, numAttach))
            {
                this.splitBlock(blockNum, contentID & mask);
                blockNum = this.blockNumFromID(contentID);
            }
        }

        /// <summary>
        /// First find the block via the content ID lower 12 bits.  This reveals a blockID. 
        /// Then moves to the block specified by the block ID and searchs the block
        /// for the actual entry that matches the content ID.  This should be an exact
        /// match.
        /// </summary>
        /// <param name="contentID">Unique content ID with last 8 bits being zero' </param>
        /// <param name="checkPos">Output which returns the starting position of the content ID </param>
        /// <param name="blockAdr">Output returns the starting address of the fixed length block </param>
        /// <returns></returns>
        private bool getEntryStartpos(uint contentID, ref int checkPos, ref int blockAdr)
        {
            int blockNum = blockNumFromID(contentID);

            // Block number times the fixed block size of 256 bytes gives the block's byte offset.
            blockAdr = blockNum * 256;

            int i = 0;
            byte contentIDHigh = (byte)((contentID >> 24) & 0xff);
            byte contentIDMid = (byte)((contentID >> 16) & 0xff);
            // Only the high nibble of the third stored id byte is compared, because its low nibble
            // holds the content type.
            byte contentIDLow = (byte)((contentID >> 8) & 0xf0);
            // beginning of the block contains the total number of entries
            while (i < this.blocks[blockAdr])
            {
                // Each block has a 4-byte header, and byte 0 is the entry count. Entries follow at
                // 7 bytes each, so entry i starts at blockAdr + 4 + 7i.
                checkPos = blockAdr + 4 + i * 7;
                if ((this.blocks[checkPos] == contentIDHigh)
                        && (this.blocks[checkPos + 1] == contentIDMid)
                        && ((this.blocks[checkPos + 2] & 0xf0) == contentIDLow))
                {
                    return true;
                }
                i++;
            }
            return false;
        }

        public void insertPicasa(uint contentID, DateTime date, byte numLocations, byte[] locations,
            uint fileSize)
        {
            insertFileGeneric(contentID, date, numLocations, locations, 0, fileSize, (byte)ContentType.PICASA_FILE);
        }

        public void insertPicture(uint contentID, DateTime date, byte numLocations, byte[] locations, uint fileSize)
        {
            insertFileGeneric(contentID, date, numLocations, locations, 0, fileSize, (byte)ContentType.PIC_FILE);
        }

        public void insertFile(uint contentID, DateTime date, byte numLocations, byte[] locations,
             byte filetype, uint fileSize)
        {
            insertFileGeneric(contentID, date, numLocations, locations, filetype, fileSize, (byte)ContentType.REGULAR_FILE);
        }

        public void insertSurfhistory(uint contentID, DateTime date, byte numLocations, byte[] locations,
            uint fileSize)
        {
            insertFileGeneric(contentID, date, numLocations, locations, 0, fileSize, (byte)ContentType.FIREFOXHISTORY);
        }

        private void insertFileGeneric(uint contentID, DateTime date, byte numLocations, byte[] locations,
             byte filetype, uint fileSize, byte contentType)
        {
            byte dateByte = 0, monthByte = 0, yearByte = 0;
            MathUtils.dateToByte(date, ref dateByte, ref monthByte, ref yearByte);
            
            // first we find the block where the data should go
            int blockNum = this.blockNumFromID(contentID);
            byte[] addtlContent;
            // The additional content is the location bytes followed by 2 file size bytes. Without
            // locations it holds only the 2 size bytes, at index locations.Length.
            if (numLocations > 0)
            {
                addtlContent = new byte[locations.Length + 2];
            }else {
                addtlContent = new byte[2]; // for file size
            }
            byte fileSizeLow = 0, fileSizeHigh = 0;
            MathUtils.sizeToByte(fileSize, ref fileSizeLow, ref fileSizeHigh);
            // The low nibble of filetype is packed into the high nibble of the low size byte. The
            // high nibble of filetype travels as the numAttach argument.
            fileSizeLow += (byte)((filetype & 0xf) << 4);
            if (numLocations > 0)
            {
                for (int i = 0; i < locations.Length; i++)
                {
                    addtlContent[i] = locations[i];
                }
            }
            addtlContent[locations.Length] = fileSizeLow;
            addtlContent[locations.Length + 1] = fileSizeHigh;
            
            while (!insertNewEntry(this.blocks, blockNum, (byte)((contentID >> 24) & 0xff),
                (byte)((contentID >> 16) & 0xff), (byte)((contentID >> 8) & 0xff), dateByte, monthByte, yearByte,
                 contentType, numLocations, true, addtlContent, (byte)(filetype >> 4)))
            {
                this.splitBlock(blockNum, contentID & mask);
                blockNum = this.blockNumFromID(contentID);
            }
            return;
        }

        public void insertEmail(uint contentID, DateTime date, uint location,
            byte emailtype, byte numAttachments)
        {
            byte contentType = (byte)ContentType.EMAIL_MESSAGE;
            // E-mail type 1 is stored as content type 3; every other e-mail type is stored as 1.
            if (emailtype == 1)
            {
                contentType = (byte)ContentType.EMAIL_FILE;
            }
            byte dateByte = 0, monthByte = 0, yearByte = 0;
            MathUtils.dateToByte(date, ref dateByte, ref monthByte, ref yearByte);

            // first we find the block where the data should go
            int blockNum = this.blockNumFromID(contentID);
            // Six bytes: the 4-byte location big-endian, then the e-mail type and the attachment
            // count. The entry is stored with a location count of 1.
            byte[] addtlContent = new byte[6];

            addtlContent[0] = (byte)(location >> 24);
            addtlContent[1] = (byte)(location >> 16 & 0xff);
            addtlContent[2] = (byte)(location >> 8 &0xff);
            addtlContent[3] = (byte)(location & 0xff);
            addtlContent[4] = emailtype;
            addtlContent[5] = numAttachments;
            
            while (!insertNewEntry(this.blocks, blockNum, (byte)((contentID >> 24) & 0xff),
                (byte)((contentID >> 16) & 0xff), (byte)((contentID >> 8) & 0xff), dateByte, monthByte, yearByte,
                 contentType, 1, true, addtlContent, 0))
            {
                this.splitBlock(blockNum, contentID & mask);
                blockNum = this.blockNumFromID(contentID);
            }
            return;
        }
        public void insertEmailAdr(uint contentID, DateTime date)
        {
            byte dateByte = 0, monthByte = 0, yearByte = 0;
            MathUtils.dateToByte(date, ref dateByte, ref monthByte, ref yearByte);

            // first we find the block where the data should go
            int blockNum = this.blockNumFromID(contentID);
            // now insert the data
            while (!insertNewEntry(this.blocks, blockNum, (byte)((contentID >> 24) & 0xff),
                (byte)((contentID >> 16) & 0xff), (byte)((contentID >> 8) & 0xff), dateByte, monthByte, yearByte,
                 (byte)ContentType.EMAIL_ADR, 0, false, null, 0))
            {
                this.splitBlock(blockNum, contentID & mask);
                // if block splits, we need to find the new block number
                blockNum = this.blockNumFromID(contentID);
            }
            return;
        }

        public void insertFileName(uint contentID, DateTime date, byte numLocations, byte[] locations)
        {
            byte dateByte = 0, monthByte = 0, yearByte = 0;
            MathUtils.dateToByte(date, ref dateByte, ref monthByte, ref yearByte);

            // first we find the block where the data should go
            int blockNum = this.blockNumFromID(contentID);
            // now insert the data
            // the zero is for filetyp but actually we no longer store it for filenames
            while (!insertNewEntry(this.blocks, blockNum, (byte)((contentID >> 24) & 0xff),
                (byte)((contentID >> 16) & 0xff), (byte)((contentID >> 8) & 0xff), dateByte, monthByte, yearByte,
                 (byte)ContentType.FILENAME_ONLY, numLocations, numLocations > 0, locations, 0))
            {
                this.splitBlock(blockNum, contentID & mask);
                // if block splits, we need to find the new block number
                blockNum = this.blockNumFromID(contentID);
            }
            return;
        }

        /// <summary>
        /// If we need more space in the index, we need to reallocate and copy
        /// the blocks over to a new array. We allocate 25% more space each time,
        /// to minimize the frequence of allocation; figuring that larger allocations
        /// save time, but cost performance while they need to be copied. 25% seems
        /// like a reasonable compromise.
        /// </summary>
        private void enlargeBlocks()
        {
            // arbitrarily enlarge by 25% when resize
            int numBlocks = (int)(blocks.Length / 256 * 1.25f);
            byte[] newBlocks = new byte[numBlocks * 256];
            Array.Copy(blocks, newBlocks, blocks.Length);
            blocks = newBlocks;
        }

        /// <summary>
        /// Doubles the address table to make room for an expanded key.  This method is called at the
        /// time that a to be inserted key would cause the number of bits need to exceed the current
        /// length of the individual key indexes.
        /// </summary>
        private void doubleAddress()
        {

            // enlarge index, copy duplicate items
            int oldLength = addressTable.Length;
            // Both halves of the new table are copies of the old one, so each new address points
            // at the same block as the address it extends. For example, 4096 three-byte entries
            // (12288 bytes) become 24576 bytes.
            byte[] newTable = new byte[oldLength * 2];
            for (int i = 0; i < oldLength; i++)
            {
                newTable[i] = addressTable[i];
                newTable[oldLength + i] = addressTable[i];
            }
            addressTable = newTable;
            // any address is twice as long
            globalDepth++;
            // The mask gains one bit, for example 0xfff becomes 0x1fff, matching the new
            // globalDepth.
            mask = (mask * 2) + 1;
        }

        /// <summary>
        /// Splits the block if adding an entry would exceed the size of the block.  I the likely case
        /// that taking the index for that one entry alone will not allow it to fit inside the block, or
        /// in a smaller subdivision of the block.  Split causes recursive allocation of blocks, although
        /// it consumes no extra memory on disk nor in memory.
        /// </summary>
        /// <param name="blockNum">Block to be split.</param>
        private void splitBlock(int blockNum, uint adrNum)
        {
            int blockAdr = blockNum * 256;
            int localDepth = this.blocks[blockAdr + 1];

            // if local depth == global depth => enlarge global flag table
            if (localDepth == globalDepth)
            {
                doubleAddress();
            }
            // also check if we need to enlarge blocks
            if (firstFreeBlock == (blocks.Length / 256))
            {
                enlargeBlocks();
                // Runs a collection right after the old block array is dropped.
                GC.Collect();
            }

            // create a new block at the end of blocks[];
            // first create 256 byte array and then copy later to make sure nothing
            // gets changed about in the existing block.
            byte[] newBlock = new byte[256];
            // The old block's entries are rebuilt in a separate 256-byte buffer. Writing them
            // straight into the old block would overwrite entries that the loop has not read yet.
            initBlock(newBlock, 0, (byte)(localDepth + 1));

            // create a new item in memory
            initBlock(this.blocks, (int)firstFreeBlock, (byte)(localDepth + 1));

            // The bit to split on is contentID bit localDepth, found in the entry's stored id
            // bytes (entry byte 0 holds id bits 31..24, byte 1 bits 23..16, byte 2 bits 15..8).
            // For localDepth 12, shiftRightBytes is 3 - 1 = 2 and shiftIndex is 12 - 8 = 4, so
            // checkBit 0x10 in entry byte 2 is id bit 12. For localDepth 16 it is byte 1, bit 0,
            // which is id bit 16.
            int shiftRightBytes = 3 - (localDepth / 8);
            int shiftIndex = localDepth - (3 - shiftRightBytes) * 8;
            byte checkBit = (byte)(1 << shiftIndex);
            byte numAttach = 0;
            byte[] checkData = null;
            for (int i = 0; i < this.blocks[blockAdr]; i++)
            {
                int checkPos = blockAdr + 4 + i * 7;
                int contentType = 0;

                numAttach = 0;
                // The low nibble of entry byte 2 holds the content type. When its 8 bit is set,
                // the type is taken as 8 and the low 3 bits are a separate value, which is passed
                // on as the numAttach argument so the moved entry keeps it.
                contentType = this.blocks[checkPos + 2] & 0xf;
                if ((contentType & 8) != 0)
                {
                    numAttach = (byte)(contentType & 0x7);
                    contentType = 8;
                }
                // The high nibble of entry byte 3 is the location count, so a count can never
                // exceed 15. The low nibble belongs to the date.
                int checkNumlocs = this.blocks[checkPos + 3] >> 4;
                // Entry byte 6 is the offset of the additional content from the start of this
                // block, and zero means the entry has none. checkData is refilled only when the
                // offset is non-zero.
                if (blocks[checkPos + 6] != 0)
                {
                    int checkLen = getAddtlContentLen(contentType, checkNumlocs);
                    checkData = new byte[checkLen];

                    for (int j = 0; j < checkLen; j++)
                    {
                        checkData[j] = this.blocks[blockAdr + blocks[checkPos + 6] + j];
                    }
                }
                // Entries with the split bit clear stay at the old block number; they are rebuilt
                // in newBlock and copied back below. Entries with the bit set move to the block at
                // firstFreeBlock.
                if ((this.blocks[checkPos + shiftRightBytes] & checkBit) == 0)
                {
                    insertNewEntry(newBlock, 0, this.blocks[checkPos], this.blocks[checkPos + 1], (byte)(this.blocks[checkPos + 2] & 0xf0),
                        (byte)(this.blocks[checkPos + 3] & 0xf), this.blocks[checkPos + 4], this.blocks[checkPos + 5],
                            (byte)contentType, (byte)checkNumlocs, this.blocks[checkPos + 6] != 0, checkData, numAttach);
                }
                else
                {
                    this.insertNewEntry(this.blocks, (int)firstFreeBlock,
                        this.blocks[checkPos], this.blocks[checkPos + 1], (byte)(this.blocks[checkPos + 2] & 0xf0),
                        (byte)(this.blocks[checkPos + 3] & 0xf), this.blocks[checkPos + 4], this.blocks[checkPos + 5],
                            (byte)contentType, (byte)checkNumlocs, this.blocks[checkPos + 6] != 0, checkData, numAttach);
                }
            }

            // Only the first newBlock[3] bytes of the rebuilt block are copied over the old one.
            for (int i = 0; i < newBlock[3]; i++)
            {
                blocks[blockAdr + i] = newBlock[i];
            }

            // so we need to fix the address table; 
            int sourceIndex = (int)adrNum & ((1 << localDepth) - 1);

            // move over 1 bit
            sourceIndex += (1 << localDepth);
            int stride = (1 << (localDepth + 1));

            // Block numbers are stored in the address table as 3 big-endian bytes, the same format
            // blockNumFromID reads.
            byte msbBlockNumber = (byte)(firstFreeBlock >> 16);
            byte mbsBlockNumber = (byte)((firstFreeBlock >> 8) & 0xff);
            byte lsbBlockNumber = (byte)(firstFreeBlock & 0xff);

            int adrNumMax = (1 << globalDepth);
            while (sourceIndex < adrNumMax)
            {
                addressTable[sourceIndex * 3] = msbBlockNumber;
                addressTable[sourceIndex * 3 + 1] = mbsBlockNumber;
                addressTable[sourceIndex * 3 + 2] = lsbBlockNumber;
                sourceIndex += stride;
            }

            // Incremented only after the table points at the new block. firstFreeBlock is the new
            // block's number and then becomes the next free one.
            firstFreeBlock++;

            return;
        }

        /// <summary>
        /// This is the initialization method for a new database.  The method allocates
        /// the address table and the initial blocks, with room for 1.25 times the
        /// number of addresses, and initializes them.  When more blocks are needed,
        /// enlargeBlocks will be called.
        /// </summary>
        public void createNew()
        {
            // assuming we are creating a completely new file with maximum
            // size of twelve bits
            uint initialAdrIndex = (uint)Math.Pow(2.0, 12.0);
            // assuming the system will act as if index db is maxed out
            this.mask = initialAdrIndex - 1;
            // starting number of blocks is 1.25 times for 90% load factor
            uint startingBlockNumber = (uint)(initialAdrIndex * 1.25);

            // start with 24 bits per address
            this.addressTable = new byte[initialAdrIndex * 3];
            // each block is 256 bytes
            this.blocks = new byte[startingBlockNumber * 256];

            // Every starting block has local depth equal to globalDepth, so the first split of any
            // block doubles the address table.
            this.globalDepth = 12;

            // base number of allocated initial blocks to start with
            for (int i = 0; i < initialAdrIndex; i++)
            {
                // At the start, address i maps to block i, and the 3-byte big-endian block number
                // equals the address.
                this.addressTable[i * 3] = (byte)(i >> 16);
                this.addressTable[i * 3 + 1] = (byte)((i >> 8) & 0xff);
                this.addressTable[i * 3 + 2] = (byte)(i & 0xff);

                initBlock(this.blocks, i, (byte)this.globalDepth);
            }

            // note that the 'firstFreeBlock' is not really a block number, it is really
            // just a block count starting from zero.
            this.firstFreeBlock = initialAdrIndex;

        }

        /// <summary>
        /// Initialize the block header with the depth value passed from the arguments.
        /// </summary>
        /// <param name="buffer">The byte array containing the next few blocks that ought to be null' </param>
        /// <param name="blockNum">Block number to use.</param>
        /// <param name="depth">Depth, e.g. 12.</param>
        private void initBlock(byte[] buffer, int blockNum, byte depth)
        {
            int blockAdr = blockNum * 256;
            // first byte is always zero
            buffer[blockAdr] = 0;
            buffer[blockAdr + 1] = depth;
            buffer[blockAdr + 2] = 179;
            buffer[blockAdr + 3] = 179;
        }
    }
}
