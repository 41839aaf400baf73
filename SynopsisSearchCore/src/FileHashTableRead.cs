using System;
using System.IO;
using Synopsis.Globals;

namespace Synopsis.SearchCore
{
	/// <summary>
	/// FileHashTableRead: enables reading from the superhash file
	/// </summary>
	public class FileHashTableRead
	{
		private string pathAddressTable;
		private int globalDepth;
		private byte[] addressTable;
		private string pathHashFile;
		private FileStream hashFileBase;
		private byte[] block1;
        private const int bytePerAddressEntry = 3;
        private const int defaultDepth = 1;
        private const int blockSizeHD = 4096;          //the length of one block in HD
        private const int bytesPerHashEntry = 9;                  //length of abstract pointer plus key length
        /// <summary>
        /// Each block is 4096 bytes: a 4-byte header, then 9-byte entries of a 5-byte key and a
        /// 4-byte value, so (4096 - 4) / 9 = 454 entries fit in one block.
        /// </summary>
        private const int entriesPerBlock = (blockSizeHD - 4) / bytesPerHashEntry; //numer of entries in one block

		public FileHashTableRead( string filePathAddressTable, string filePathHashFile ) {
			pathAddressTable = filePathAddressTable;
			pathHashFile = filePathHashFile;
			block1 = new byte[blockSizeHD];
		}

		/// <summary>
		/// update has to be called after a compression has finished
		/// </summary>
		public bool update( bool isVersionA ) {
			//close current file pointer
			closeHashTable();
			//open newly created files
			return openExistingFileHash( isVersionA );
		}

		/// <summary>
		/// opens the existing files
		/// </summary>
		public bool openExistingFileHash( bool isVersionA ) {
			// table is loaded and updated in online version according to (local) data changes
            FileStream f = null;
			try {
				f = new FileStream( StringUtils.versionPath( pathAddressTable, isVersionA ),
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
                // The whole address table is read into memory; each 3-byte entry holds a block
                // number, so a 24-byte file holds 8 entries.
                addressTable = new byte[f.Length];
                f.Read(addressTable, 0, (int)f.Length);
			} catch( Exception e ) {
				Logging.errMsg( "could not open address table", e );
				return false;
            } finally {
                if (f != null)
                    f.Close();
            }

			// Global depth is log2 of the entry count, rounded: 8 entries give depth 3. An empty
			// table gives log2(0), which is negative infinity.
			globalDepth = (int)Math.Round( Math.Log( (uint)( addressTable.Length / bytePerAddressEntry ), 2 ) );
			return true;
		}

		/// <summary>
		/// Opens the hash file lazily, only once, and keeps the stream until closeHashTable; later
		/// calls reuse it.
		/// </summary>
		private bool loadHashTable() {
			if( hashFileBase == null ) {
				try {
					hashFileBase = new FileStream( pathHashFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
				} catch( Exception e ) {
					Logging.errMsg( "could not open hash file for read ", e );
                    if (hashFileBase != null)
                        hashFileBase.Close();
                    hashFileBase = null;
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Closes the hash file
		/// </summary>
		public void closeHashTable() {
			if( hashFileBase != null )
				hashFileBase.Close();
			hashFileBase = null;
		}

		//returns the number of the address entry of the according hash key
		private int addressNumFromId( byte[] id ) {
			// Only the low globalDepth bits of the key choose the address entry: with depth 3 the
			// mask is 7.
			ulong maxAdrs = (1ul << globalDepth) - 1ul;
			// The 5-byte id is read big-endian as a 40-bit number, so the last byte id[4] supplies
			// the low bits the mask keeps.
			ulong startAdr = ( ((ulong)id[0]) << 32 ) + ( ((ulong)id[1]) << 24 ) + ( ((ulong)id[2]) << 16 )
				+ ( ((ulong)id[3]) << 8 ) + ( (ulong)id[4] );
			return (int)(startAdr & maxAdrs);
		}

		//returns the number of the block from the number of its address entry
		private int blockNumFromAddressNum( int addressNum ) {
			// Entries are 3 bytes big-endian, so entry n starts at byte n * 3; this limits block
			// numbers to 24 bits.
			uint blockNum = ( ((uint)addressTable[addressNum * bytePerAddressEntry]) << 16 ) + ( ((uint)addressTable[addressNum * bytePerAddressEntry + 1]) << 8 )
				+ (uint)addressTable[addressNum * bytePerAddressEntry + 2];
			return (int)blockNum;
		}

		/// <summary>
		/// Searches for the given id in its associated block in the hashtable and returns the abstract pointer
		/// </summary>
		/// <param name="id">hash id of the searched entry</param>
		/// <param name="content">the first four bytes of the entry, in our case an address in the abstract file</param>
		/// <returns>returns true if id was found, false otherwise</returns>
		public bool getEntry( byte[] id, byte[] content ) {
			try {
				int addressNum = addressNumFromId( id );
				int blockNum = blockNumFromAddressNum( addressNum );
				if( !loadHashTable() ) {
					return false;
				}

				//find the right block
				hashFileBase.Seek( blockNum * blockSizeHD, SeekOrigin.Begin );

				hashFileBase.Read( block1, 0, blockSizeHD );

				// Bytes 2 and 3 of the block header hold the entry count, big-endian; bytes 0 and
				// 1 are not read here.
				int numEntries = ( block1[2] << 8 ) + block1[3];

				bool found = false;
				int i = 0;
				int startOfEntry = 4;

				// Linear scan over the entries in the block; the first one whose 5 key bytes match
				// wins, so a duplicate key never gets a later match.
				while( !found && i < numEntries ) {
					if( block1[startOfEntry    ] == id[0]
						&& block1[startOfEntry + 1] == id[1]
						&& block1[startOfEntry + 2] == id[2]
						&& block1[startOfEntry + 3] == id[3]
						&& block1[startOfEntry + 4] == id[4] ) {
						// The 4 value bytes follow the 5 key bytes; content must hold at least 4
						// bytes.
						for( int j = 0; j < 4; j++ )
							content[j] = block1[startOfEntry + 5 + j];
						found = true;
					} else {
						++i;
						startOfEntry += bytesPerHashEntry;
					}
				}
				return found;
			} catch( Exception e ) {
				Logging.errMsg( "could not get entry with error ", e );
				return false;
			}
		}
	}
}
