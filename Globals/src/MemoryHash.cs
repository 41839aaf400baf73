/*
 * Keeps an extendible hash in memory that maps 32-bit IDs to 32-bit pointers. It has a directory
 * of 3-byte block numbers, indexed by the low bits of an ID, and a pool of 256-byte blocks; each
 * block holds an entry count, a local depth and 7-byte entries. createNew or openExisting must run
 * before any lookup, because they allocate both arrays and set the mask and global depth.
 * insertPointer finds the block through the directory and, when insertion fails, splits that
 * block, doubling the directory first if needed, then retries. persist writes both arrays to an a_
 * or b_ file pair chosen by versionPath, and openExisting reads such a pair back.
 */
using System;
using System.IO;

namespace Synopsis.Globals
{
   public partial class MemoryHash
   {
      private const int blockSize=256;
      /// <summary>
      /// An entry is the top three bytes of the ID followed by the four pointer bytes. The ID's low
      /// byte is not stored because block depths start at 8 and only grow, so all IDs in one block
      /// share their low 8 bits with the directory slot.
      /// </summary>
      private const int entrySize=7;
      private const int defaultDepth=8;
      private const float defaultAddtlSpace=0.25f;
      /// <summary>
      /// Block numbers are stored big-endian in three bytes, so at most 2^24 blocks can be
      /// addressed.
      /// </summary>
      private const int bytesPerAddressEntry=3;

      // file contains the 256 byte blocks which hold the entries
      private string pathContent;
      private byte[] blocks;
      // the current first free block. 
      private uint firstFreeBlock;
      // file contains address entries with block numbers, three bytes for each address entry 
      private string pathAddress;
      /// <summary>
      /// Slot i, at bytes i*3..i*3+2, names the block for IDs whose low globalDepth bits equal i.
      /// Several slots share a block while its local depth is below globalDepth.
      /// </summary>
      private byte[] addressTable;
      // individual variables
      private int globalDepth;
      /// <summary>
      /// Kept equal to 2^globalDepth-1 so that ID &amp; mask is the directory slot.
      /// </summary>
      private uint mask;
      /// <summary>
      /// 2 header bytes plus 36*7 entry bytes make 254, which leaves byte 255 free for the visit
      /// marker used by getEntriesAll.
      /// </summary>
      private int maxEntriesPerBlock=36;
      private bool isReadOnly;
 
      /*
       * C O N S T R U C T O R S
       * ***********************
       * 
       */
      public MemoryHash(string filePathAddressTable,string filePathContent, bool readOnly)
      {
         pathAddress=filePathAddressTable;
         pathContent=filePathContent;
         isReadOnly=readOnly;
      }
      /// <summary>
      /// Builds 256 slots, each pointing to its own block of depth 8. It allocates 320 blocks (25%
      /// spare), so firstFreeBlock starts at 256 and 64 splits can happen before enlargeBlocks is
      /// needed.
      /// </summary>
      public void createNew()
      {
         uint tableSize=(uint)Math.Pow(2,defaultDepth);
         mask=tableSize-1;
         uint amountBlocks = (uint)(tableSize * (1+defaultAddtlSpace));  // additional space
         addressTable=new byte[tableSize*bytesPerAddressEntry];
         blocks=new byte[amountBlocks*blockSize];
         globalDepth=defaultDepth;
         for(int i=0;i<tableSize;i++)
         {
            addressTable[i*bytesPerAddressEntry]=(byte)(i>>16);
            addressTable[i*bytesPerAddressEntry+1]=(byte)((i>>8) & 0xff);
            addressTable[i*bytesPerAddressEntry+2]=(byte)(i & 0xff);
            initBlock(blocks,i,(byte)globalDepth);
         }
         firstFreeBlock=tableSize;
      }
      /// <summary>
      /// Returns false, after logging, if either file cannot be read; the directory may then
      /// already be replaced while the blocks are not.
      /// </summary>
      public bool openExisting(bool isVersionA)
      {
         try
         {
            FileStream fs=null;
            try
            {
               fs=new FileStream(StringUtils.versionPath(pathAddress,isVersionA),FileMode.Open,FileAccess.Read,FileShare.ReadWrite);

               addressTable = new byte[fs.Length];
               fs.Read(addressTable,0,(int)fs.Length);
               fs.Close();
            }
            catch(Exception e)
            {
               Logging.errMsg("Err in open existing",e);
               if(fs!=null)
                  fs.Close();
               fs=null;
               return false;
            }
            finally
            {
               if(fs!=null)
                  fs.Close();
            }
            // The depth comes from the slot count: a 1536-byte table holds 512 slots, giving depth
            // 9 and mask 511.
            globalDepth=(int)Math.Round(Math.Log(addressTable.Length/bytesPerAddressEntry,2));
            mask=(uint)(addressTable.Length/bytesPerAddressEntry-1);

            try
            {
               fs=new FileStream(StringUtils.versionPath(pathContent,isVersionA),FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
               if(isReadOnly)
               {
                  // A read-only instance keeps exactly the stored blocks and no spare room.
                  blocks=new byte[fs.Length];
               }
               else
               {
                  int amountBlocks=(int)(fs.Length/blockSize);
                  // A writable instance gets 25% spare blocks, e.g. 400 stored blocks become 500,
                  // so early splits need no enlargeBlocks.
                  int newAmountBlocks=(int)(amountBlocks * (1+defaultAddtlSpace));  // additional space
                  blocks=new byte[newAmountBlocks*blockSize];
               }
               fs.Read(blocks,0,(int)fs.Length);
               // The file holds only used blocks (see persist), so its block count is the next
               // free block.
               firstFreeBlock=(uint)(fs.Length/blockSize);
               fs.Close();
            }
            catch(Exception e)
            {
               Logging.errMsg("Err in open existing",e);
               if(fs!=null)
                  fs.Close();
               fs=null;
               return false;
            }
            finally
            {
               if(fs!=null)
                  fs.Close();
            }
         }
         catch(Exception e)
         {
            Logging.errMsg("Err in open existing",e);
            return false;
         }
         return true;
      }
      /// <summary>
      /// Writes the whole directory but only the blocks below firstFreeBlock, leaving out the spare
      /// capacity. FileMode.Create replaces existing files. If the directory write fails, it
      /// returns false and the content file is left untouched.
      /// </summary>
      public bool persist(bool isVersionA)
      {
         FileStream fs=null;
         try
         {
            fs=new FileStream(StringUtils.versionPath(pathAddress,isVersionA),FileMode.Create,FileAccess.ReadWrite,FileShare.ReadWrite);
            fs.Write(addressTable,0,addressTable.Length);
            fs.Close();
         }
         catch(System.Exception error)
         {
            Logging.errMsg("Err in persist",error);
            if(fs!=null)
               fs.Close();
            fs=null;
            return false;
         }
         finally
         {
            if(fs!=null)
               fs.Close();
         }
         fs=null;
         try
         {
            fs=new FileStream(StringUtils.versionPath(pathContent,isVersionA),FileMode.Create,FileAccess.ReadWrite,FileShare.ReadWrite);
            fs.Write(blocks,0,(int)firstFreeBlock*blockSize);
            fs.Close();
         }
         catch(System.Exception error)
         {
            Logging.errMsg("Err in persist ",error);
            if(fs!=null)
               fs.Close();
            fs=null;
            return false;
         }
         finally
         {
            if(fs!=null)
               fs.Close();
         }
         return true;
      }
      /// <summary>
      /// Only the two header bytes are reset; old entry bytes stay in place but are ignored because
      /// the count is 0.
      /// </summary>
      private void initBlock(byte[] buffer,int blockNum,byte depth)
      {
         int bufstart=blockNum*blockSize;
         buffer[bufstart]=0;        // amount of valid entries
         buffer[bufstart+1]=depth;  // local depth
      }
      /// <summary>
      /// Example: with mask 255, ID 0x12345678 selects slot 0x78, whose block number is read from
      /// bytes 360..362.
      /// </summary>
      private int blockNumFromID(uint contentID)
      {
         uint adr=(contentID & mask)*bytesPerAddressEntry;
         return (addressTable[adr]<<16)+(addressTable[adr+1]<<8)+addressTable[adr+2];
      }
      public void insertPointer(uint baseID,uint pointer)
      {
         // The block is looked up again after every split, because the split may have moved this
         // ID's slot to the new block or added a directory bit.
         for(int blockNum  = blockNumFromID(baseID);
                 !insertEntry(blocks,blockNum,baseID,pointer,true); 
                 blockNum  = blockNumFromID(baseID))
         {
            splitBlock(blockNum,(baseID&mask));
         }
      }
      /// <summary>
      /// Copying the table into both halves makes slot i+N point to the same block as slot i. IDs
      /// that differ only in the new mask bit therefore keep sharing a block until that block is
      /// split.
      /// </summary>
      private void doubleAddress()
      {
         int origSize=addressTable.Length;
         byte[] newbuffer=new byte[origSize*2];
         for(int i=0;i<origSize;i++)
         {
            newbuffer[i]=addressTable[i];
            newbuffer[i+origSize]=addressTable[i];
         }
         addressTable=newbuffer;
         globalDepth++;
         mask=mask*2+1;
      }
      private void enlargeBlocks()
      {
         int amountBlocks=blocks.Length/blockSize;
         // Grows the pool by 25%, truncated: 320 blocks become 400. The existing bytes are copied
         // unchanged, so block numbers stay valid.
         int newAmountBlocks=(int)(amountBlocks*(1+defaultAddtlSpace));  // additional space
         byte[] newbuffer=new byte[newAmountBlocks*blockSize];
         for(int i=0;i<blocks.Length;i++)
         {
            newbuffer[i]=blocks[i];
         }
         blocks=newbuffer;
      }
      /// <summary>
      /// Splits a block on bit localDepth of the ID. Entries with that bit clear stay in blockNum,
      /// and those with it set move to the block at firstFreeBlock; both blocks get localDepth+1.
      /// adrNum is the directory slot of the ID being inserted.
      /// </summary>
      private void splitBlock(int blockNum,uint adrNum)
      {
         int bufstart=blockNum*blockSize;
         int localDepth=blocks[bufstart+1];
         // The new block needs a directory bit that does not exist yet, so the directory is
         // doubled first.
         if(localDepth == globalDepth)
            doubleAddress();
         if(firstFreeBlock==blocks.Length/blockSize)
         {
            enlargeBlocks();
            GC.Collect();
         }

         byte[] tmpbuffer=new byte[blockSize];
         initBlock(tmpbuffer,0,(byte)(localDepth+1));
         initBlock(blocks,(int)firstFreeBlock,(byte)(localDepth+1));
         // Maps the ID bit to a byte of the stored three ID bytes: for localDepth 8, byte1 is 2
         // and shift is 0 (ID bit 8); for localDepth 23, byte1 is 1 and shift is 7. This only
         // works for depths 8 to 31.
         int byte1=3-localDepth/8;     // selects relevant byte
         int shift=localDepth-((3-byte1)*8);       // selects relevant bit within byte
         byte bitmask=(byte)(1<<shift);
         int bufEntry,i;
         for(i=0;i<blocks[bufstart];i++)
         {
            bufEntry=bufstart+2+i*entrySize;
            if((blocks[bufEntry+byte1] & bitmask)==0)
            {
               // The staying entries are gathered in a scratch block, because writing them
               // straight into blockNum would overwrite entries not yet read.
               insertEntry(tmpbuffer,0,blocks[bufEntry],blocks[bufEntry+1],blocks[bufEntry+2],blocks[bufEntry+3],blocks[bufEntry+4],blocks[bufEntry+5],blocks[bufEntry+6],false);
            }
            else
            {
               insertEntry(blocks,(int)firstFreeBlock,blocks[bufEntry],blocks[bufEntry+1],blocks[bufEntry+2],blocks[bufEntry+3],blocks[bufEntry+4],blocks[bufEntry+5],blocks[bufEntry+6],false);
            }
         }

         // Copies the header and the used entries of the scratch block back over the old block.
         for(i=0;i<tmpbuffer[0]*entrySize+2;i++)
         {
            blocks[bufstart+i]=tmpbuffer[i];
         }
         // Repoints every slot whose low localDepth bits match adrNum and whose bit localDepth is
         // set. Example: localDepth 8, global depth 9, adrNum 0x1A5: the start is 0xA5+0x100 =
         // 0x1A5 with step 512, so only slot 0x1A5 changes.
         int entryNum=(int)adrNum & ((1<<localDepth)-1);
         entryNum+=1<<localDepth;
         int increase=1<<(localDepth+1);
         byte ByteAdr1=(byte)(firstFreeBlock>>16);
         byte ByteAdr2=(byte)((firstFreeBlock>>8)&0xff);
         byte ByteAdr3=(byte)(firstFreeBlock & 0xff);
         int numEntries=1<<globalDepth;
         while(entryNum<numEntries)
         {
            addressTable[entryNum*bytesPerAddressEntry]=ByteAdr1;
            addressTable[entryNum*bytesPerAddressEntry+1]=ByteAdr2;
            addressTable[entryNum*bytesPerAddressEntry+2]=ByteAdr3;
            entryNum+=increase;
         }
         firstFreeBlock++;
      }
      /// <summary>
      /// Returns the IDs (not pointers) of all entries whose pointer's top 4 bits lie in
      /// fromMsb..toMsb. It returns null on error. It writes byte 255 of each used block as a
      /// marker.
      /// </summary>
      public uint[] getEntriesAll(byte fromMsb,byte toMsb)
      {
         try
         {
            uint sum=0;
            int i;
            // Resets the markers so a block shared by several slots is counted only once.
            for(i=0;i<firstFreeBlock;i++)
            {
               blocks[i*blockSize+255]=0;
            }
            int k,l,m;
            uint bufEntry;
            uint entry;
            byte bucket;
            // The first pass only counts, so the result array can be sized exactly before the
            // second pass fills it.
            for(k=0;k<addressTable.Length/bytesPerAddressEntry;k++)
            {
               l=(addressTable[k*bytesPerAddressEntry]<<16)+(addressTable[k*bytesPerAddressEntry+1]<<8)+addressTable[k*bytesPerAddressEntry+2];
               if(blocks[l*blockSize+255]==0)
               {
                  for(m=0;m<blocks[l*blockSize];m++)
                  {
                     bufEntry=(uint)(l*blockSize+2+m*entrySize);
                     // The bucket is the high nibble of the pointer's most significant byte, so it
                     // is 0..15.
                     bucket=(byte)(blocks[bufEntry+3]>>4);
                     if(bucket>=fromMsb && bucket<=toMsb)
                        sum++;
                  }
                  blocks[l*blockSize+255]=1;
               }
            }
            uint[] result=new uint[sum];
            k=0;
            for(i=0;i<addressTable.Length/bytesPerAddressEntry;i++)
            {
               l=(addressTable[i*bytesPerAddressEntry]<<16)+(addressTable[i*bytesPerAddressEntry+1]<<8)+addressTable[i*bytesPerAddressEntry+2];
               if(blocks[l*blockSize+255]==1)
               {
                  // Marker 2 stops later slots that share this block from adding its entries
                  // again.
                  blocks[l*blockSize+255]=2;
                  for(m=0;m<blocks[l*blockSize];m++)
                  {
                     bufEntry=(uint)(l*blockSize+2+m*entrySize);
                     bucket=(byte)(blocks[bufEntry+3]>>4);
                     if(bucket>=fromMsb && bucket<=toMsb)
                     {
                        // The ID's low byte is rebuilt from the slot index, which matches it
                        // because local depth is at least 8.
                        entry=((uint)blocks[bufEntry]<<24)+((uint)blocks[bufEntry+1]<<16)+((uint)blocks[bufEntry+2]<<8)+(uint)(i&0xff);
                        result[k]=entry;
                        k++;
                     }
                  }
               }
            }
            return result;
         }
         catch(System.Exception exc)
         {
            Logging.errMsg("could not get all entries",exc);
            return null;
         }
      }
      /// <summary>
      /// Scans the ID's block linearly, comparing the three stored ID bytes. It returns true and
      /// the big-endian pointer on a hit, and false with pointer left unchanged otherwise.
      /// </summary>
      public bool getEntry(uint baseID,ref uint pointer)
      {

         int blockNum=blockNumFromID(baseID);
         int bufstart=blockNum*blockSize;
         byte compID1=(byte)(baseID>>24);
         byte compID2=(byte)((baseID>>16) & 0xff);
         byte compID3=(byte)((baseID>>8) & 0xff);
         for(int i=0;i<blocks[bufstart];i++)
         {
            int bufEntry=bufstart+2+i*entrySize;
            if(blocks[bufEntry]==compID1 && blocks[bufEntry+1]==compID2 && blocks[bufEntry+2]==compID3)
            {
               pointer=((uint)blocks[bufEntry+3]<<24)+((uint)blocks[bufEntry+4]<<16)+((uint)blocks[bufEntry+5]<<8)+blocks[bufEntry+6];
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Splits the ID and pointer into bytes, dropping the ID's low byte because the directory
      /// slot implies it.
      /// </summary>
      private bool insertEntry(byte[] buffer, int blockNr, uint baseID, uint pointer, bool checkExists)
      {
         byte baseID1=(byte)(baseID>>24);
         byte baseID2=(byte)((baseID>>16) & 0xff);
         byte baseID3=(byte)((baseID>>8) & 0xff);
         byte pointer1=(byte)(pointer>>24);
         byte pointer2=(byte)((pointer>>16) & 0xff);
         byte pointer3=(byte)((pointer>>8) & 0xff);
         byte pointer4=(byte)(pointer & 0xff);

         return insertEntry(buffer,blockNr,baseID1,baseID2,baseID3,pointer1,pointer2,pointer3,pointer4,checkExists);
      }
    }
}
