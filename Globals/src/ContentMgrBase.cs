using System;
using System.IO;

namespace Synopsis.Globals
{
   /// <summary>
   /// Reads the content table (content id -> date, content type, locations and size), an
   /// extensible hash of 256-byte blocks. Block: [0] entry count, [1] local depth, [2] start and
   /// [3] end of the additional area (both 179 when empty), entries of 7 bytes from byte 4 (at most
   /// 25), additional bytes from 179 up to 254. Entry: [0] id bits 31-24, [1] bits 23-16, [2] bits
   /// 15-12 in the high nibble and the content type in the low one (8 + 3 bits of the file type for
   /// files), [3] location count in the high nibble and date0 in the low one, [4] date1, [5] date2,
   /// [6] offset of the additional bytes in the block, 0 for none. The lower id bits are implied
   /// by the address slot. ContentMgrWriter builds and changes it.
   /// </summary>
   public class ContentMgrBase
   {
      private const int blockSize=256;
      private const int entrySize=7;
      private const int maxEntries=25;
      private const float defaultAddtlSpace=0.25f;

      protected string pathAddress;
      protected string pathContent;
      protected byte[] addressTable;
      protected byte[] blocks;
      protected uint firstFreeBlock;
      protected int globalDepth;
      protected uint mask;
      protected bool isReadOnly;

      public ContentMgrBase(string filePathAddressTable,string filePathContent,bool readOnly)
      {
         pathAddress=filePathAddressTable;
         pathContent=filePathContent;
         isReadOnly=readOnly;
      }

      /// <summary>
      /// Loads one of the two file versions; a writable table gets 25% spare blocks.
      /// </summary>
      public bool openExisting(bool isVersionA)
      {
         try
         {
            using(FileStream fs=new FileStream(StringUtils.versionPath(pathAddress,isVersionA),FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
            {
               addressTable=new byte[fs.Length];
               fs.Read(addressTable,0,(int)fs.Length);
            }
            // 3 bytes per slot, and the slot count is a power of two.
            globalDepth=(int)Math.Round(Math.Log(addressTable.Length/3,2));
            mask=(uint)(addressTable.Length/3-1);
            using(FileStream fs=new FileStream(StringUtils.versionPath(pathContent,isVersionA),FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
            {
               int amountBlocks=(int)(fs.Length/blockSize);
               blocks=new byte[isReadOnly ? fs.Length : (int)(amountBlocks*(1+defaultAddtlSpace))*blockSize];
               fs.Read(blocks,0,(int)fs.Length);
               firstFreeBlock=(uint)amountBlocks;
            }
         }
         catch(Exception e)
         {
            Logging.errMsg("Err in open existing content",e);
            return false;
         }
         return true;
      }

      /// <summary>
      /// Bytes after the locations: 2 size bytes for files (8..15), surf history (4), Picasa (6) and
      /// pictures (7); e-mails (1, 3) have one location followed by the e-mail type and the number
      /// of attachments; e-mail addresses (2) have none.
      /// </summary>
      private static int getAddtlLen(int contentType,int numLocs)
      {
         if(contentType==(int)ContentType.FILENAME_ONLY)
            return numLocs*4;
         if((contentType & 8)!=0 || contentType==(int)ContentType.EMAIL_MESSAGE || contentType==(int)ContentType.EMAIL_FILE
            || contentType==(int)ContentType.FIREFOXHISTORY || contentType==(int)ContentType.PICASA_FILE || contentType==(int)ContentType.PIC_FILE)
            return numLocs*4+2;
         return 0;
      }

      /// <summary>
      /// Finds the entry of contentID; pos is its absolute index in blocks.
      /// </summary>
      private bool findEntry(uint contentID,out int pos,out int blockAdr)
      {
         int adr=(int)(contentID & mask)*3;
         blockAdr=((addressTable[adr]<<16)+(addressTable[adr+1]<<8)+addressTable[adr+2])*blockSize;
         byte id0=(byte)(contentID>>24), id1=(byte)((contentID>>16) & 0xff), id2=(byte)((contentID>>8) & 0xf0);
         for(int i=0;i<blocks[blockAdr];i++)
         {
            pos=blockAdr+4+i*entrySize;
            if(blocks[pos]==id0 && blocks[pos+1]==id1 && (blocks[pos+2] & 0xf0)==id2)
               return true;
         }
         pos=0;
         return false;
      }

      public bool existsEntry(uint contentID)
      {
         int pos,blockAdr;
         return findEntry(contentID,out pos,out blockAdr);
      }

      /// <summary>
      /// contentType is 8 for every file, and numAttach then holds the top 3 bits of its file type
      /// (0 for other types). addtlStart is the absolute index of the additional bytes in blocks.
      /// </summary>
      public bool getEntry(uint contentID,ref byte date0,ref byte date1,ref byte date2,ref byte contentType,
         ref byte numLocations,ref bool hasData,ref int addtlStart,ref byte numAttach)
      {
         int pos,blockAdr;
         if(!findEntry(contentID,out pos,out blockAdr))
            return false;
         int type=blocks[pos+2] & 0x0f;
         contentType=(byte)((type & 8)!=0 ? (int)ContentType.REGULAR_FILE : type);
         numAttach=(byte)((type & 8)!=0 ? type & 7 : 0);
         numLocations=(byte)(blocks[pos+3]>>4);
         date0=(byte)(blocks[pos+3] & 0x0f);
         date1=blocks[pos+4];
         date2=blocks[pos+5];
         hasData=blocks[pos+6]!=0;
         addtlStart=hasData ? blockAdr+blocks[pos+6] : 0;
         return true;
      }

      /// <summary>
      /// Removes the entry and its additional bytes; the other entries' offsets follow the moved
      /// bytes.
      /// </summary>
      public bool deleteEntry(uint contentID)
      {
         int pos,blockAdr;
         if(!findEntry(contentID,out pos,out blockAdr))
            return false;
         int offset=blocks[pos+6];
         int type=blocks[pos+2] & 0x0f;
         int len=offset!=0 ? getAddtlLen((type & 8)!=0 ? (int)ContentType.REGULAR_FILE : type,blocks[pos+3]>>4) : 0;
         int end=blocks[blockAdr+3];
         if(len>0)
         {
            Array.Copy(blocks,blockAdr+offset+len,blocks,blockAdr+offset,end-offset-len);
            blocks[blockAdr+3]=(byte)(end-len);
            for(int i=0;i<blocks[blockAdr];i++)
            {
               int p=blockAdr+4+i*entrySize;
               if(blocks[p+6]>offset)
                  blocks[p+6]=(byte)(blocks[p+6]-len);
            }
         }
         int lastEntryEnd=blockAdr+4+blocks[blockAdr]*entrySize;
         Array.Copy(blocks,pos+entrySize,blocks,pos,lastEntryEnd-pos-entrySize);
         blocks[blockAdr]--;
         return true;
      }

      /// <summary>
      /// Adds an entry to block blockNum of buf; false when the block has no room (the caller then
      /// splits it). id2hi gives id bits 15-12 in its high nibble. numAttach (the top 3 bits of the
      /// file type) is only stored for content type 8. The additional bytes are taken from addtl in
      /// the length their content type and location count give.
      /// </summary>
      public bool insertNewEntry(byte[] buf,int blockNum,byte id0,byte id1,byte id2hi,byte date0,byte date1,byte date2,
         byte contentType,byte numLocs,bool hasAddtl,byte[] addtl,byte numAttach)
      {
         int blockAdr=blockNum*blockSize;
         int count=buf[blockAdr];
         int end=buf[blockAdr+3];
         int len=hasAddtl ? getAddtlLen(contentType,numLocs) : 0;
         if(count>=maxEntries || end+len>=blockSize)
            return false;
         int pos=blockAdr+4+count*entrySize;
         buf[pos]=id0;
         buf[pos+1]=id1;
         buf[pos+2]=(byte)((id2hi & 0xf0) | ((contentType & 8)!=0 ? 8 | (numAttach & 7) : contentType & 0x0f));
         buf[pos+3]=(byte)((numLocs<<4) | (date0 & 0x0f));
         buf[pos+4]=date1;
         buf[pos+5]=date2;
         buf[pos+6]=(byte)(len>0 ? end : 0);
         if(len>0)
         {
            Array.Copy(addtl,0,buf,blockAdr+end,len);
            buf[blockAdr+3]=(byte)(end+len);
         }
         buf[blockAdr]=(byte)(count+1);
         return true;
      }

      /// <summary>
      /// The idx-th location id (4 bytes big endian) of the additional bytes at addtlStart.
      /// </summary>
      public uint getAddtlLocationID(int addtlStart,int idx)
      {
         int p=addtlStart+idx*4;
         return ((uint)blocks[p]<<24)+((uint)blocks[p+1]<<16)+((uint)blocks[p+2]<<8)+blocks[p+3];
      }

      /// <summary>
      /// The 2 bytes after the locations: the high nibble of the first is the low nibble of the
      /// file type, the rest the size as MathUtils.sizeToByte packs it.
      /// </summary>
      public void decodeFileEntry(byte date0,byte date1,byte date2,byte numLocations,bool hasAddtl,int addtlStart,
         byte fileTypeMSB,out DateTime date,out int docExtension,out uint fileSize)
      {
         date=MathUtils.byteToDate(date0,date1,date2);
         docExtension=fileTypeMSB<<4;
         fileSize=0;
         if(hasAddtl)
         {
            byte s0=blocks[addtlStart+numLocations*4];
            docExtension|=s0>>4;
            fileSize=MathUtils.byteToSize((byte)(s0 & 0x0f),blocks[addtlStart+numLocations*4+1]);
         }
      }

      public bool getEntryFile(uint contentID,out DateTime date,out int docExtension,out uint fileSize)
      {
         byte d0=0,d1=0,d2=0,type=0,numLoc=0,msb=0;
         bool hasData=false;
         int addtl=0;
         if(!getEntry(contentID,ref d0,ref d1,ref d2,ref type,ref numLoc,ref hasData,ref addtl,ref msb))
         {
            date=DateTime.MinValue;
            docExtension=0;
            fileSize=0;
            return false;
         }
         decodeFileEntry(d0,d1,d2,numLoc,hasData,addtl,msb,out date,out docExtension,out fileSize);
         return true;
      }

      public bool getEntrySurfhistory(uint contentID,out DateTime date,out uint fileSize)
      {
         int docExtension;
         return getEntryFile(contentID,out date,out docExtension,out fileSize);
      }

      public bool getEntryBasic(uint contentID,out DateTime date)
      {
         byte d0=0,d1=0,d2=0,type=0,numLoc=0,msb=0;
         bool hasData=false;
         int addtl=0;
         bool found=getEntry(contentID,ref d0,ref d1,ref d2,ref type,ref numLoc,ref hasData,ref addtl,ref msb);
         date=found ? MathUtils.byteToDate(d0,d1,d2) : DateTime.MinValue;
         return found;
      }

      /// <summary>
      /// E-mail entries keep the e-mail type and the number of attachments after their location.
      /// </summary>
      public bool getEntryEmail(uint contentID,out DateTime date,out EmailObjectType emailType,out int numAttachments)
      {
         byte d0=0,d1=0,d2=0,type=0,numLoc=0,msb=0;
         bool hasData=false;
         int addtl=0;
         emailType=EmailObjectType.EMAIL_OBJECT_TYPE_UNKNOWN;
         numAttachments=0;
         if(!getEntry(contentID,ref d0,ref d1,ref d2,ref type,ref numLoc,ref hasData,ref addtl,ref msb))
         {
            date=DateTime.MinValue;
            return false;
         }
         date=MathUtils.byteToDate(d0,d1,d2);
         if(hasData)
         {
            emailType=(EmailObjectType)blocks[addtl+numLoc*4];
            numAttachments=blocks[addtl+numLoc*4+1];
         }
         return true;
      }
   }
}
