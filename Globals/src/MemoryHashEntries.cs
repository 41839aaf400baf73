using System;
using System.Collections;

namespace Synopsis.Globals
{
   public partial class MemoryHash
   {
      /// <summary>
      /// With checkExists set, an entry with the same three ID bytes gets the new pointer.
      /// Otherwise the entry is appended at 2 + count*7. Returns false when the block is full,
      /// so that insertPointer splits it.
      /// </summary>
      private bool insertEntry(byte[] buffer, int blockNr, byte baseID1, byte baseID2, byte baseID3, byte pointer1, byte pointer2, byte pointer3, byte pointer4, bool checkExists)
      {
         int bufstart=blockNr*blockSize;
         int bufEntry;
         if(checkExists)
         {
            for(int i=0;i<buffer[bufstart];i++)
            {
               bufEntry=bufstart+2+i*entrySize;
               if(buffer[bufEntry]==baseID1 && buffer[bufEntry+1]==baseID2 && buffer[bufEntry+2]==baseID3)
               {
                  buffer[bufEntry+3]=pointer1;
                  buffer[bufEntry+4]=pointer2;
                  buffer[bufEntry+5]=pointer3;
                  buffer[bufEntry+6]=pointer4;
                  return true;
               }
            }
         }
         if(buffer[bufstart]>=maxEntriesPerBlock)
            return false;
         bufEntry=bufstart+2+buffer[bufstart]*entrySize;
         buffer[bufEntry]=baseID1;
         buffer[bufEntry+1]=baseID2;
         buffer[bufEntry+2]=baseID3;
         buffer[bufEntry+3]=pointer1;
         buffer[bufEntry+4]=pointer2;
         buffer[bufEntry+5]=pointer3;
         buffer[bufEntry+6]=pointer4;
         buffer[bufstart]++;
         return true;
      }
      /// <summary>
      /// The last entry of the block moves into the freed place, so the entries stay contiguous.
      /// Returns false if the ID is not present.
      /// </summary>
      public bool removeEntry(uint baseID)
      {
         int bufstart=blockNumFromID(baseID)*blockSize;
         byte compID1=(byte)(baseID>>24);
         byte compID2=(byte)((baseID>>16) & 0xff);
         byte compID3=(byte)((baseID>>8) & 0xff);
         for(int i=0;i<blocks[bufstart];i++)
         {
            int bufEntry=bufstart+2+i*entrySize;
            if(blocks[bufEntry]==compID1 && blocks[bufEntry+1]==compID2 && blocks[bufEntry+2]==compID3)
            {
               int lastEntry=bufstart+2+(blocks[bufstart]-1)*entrySize;
               Array.Copy(blocks,lastEntry,blocks,bufEntry,entrySize);
               blocks[bufstart]--;
               return true;
            }
         }
         return false;
      }
      /// <summary>
      /// Returns the IDs (boxed uint) of the file-system entries due in this iteration of the
      /// 1024-iteration cycle. An entry in bucket b (0..10, the pointer's top nibble) is due every
      /// 2^b iterations, when the low b bits of the iteration equal those of its ID, so the
      /// entries of a bucket are spread over the cycle. Mail and web buckets are never returned.
      /// The due entries are further split into numSub parts by (ID>>10)%numSub, and part thisSub
      /// is returned. Blocks are visited once, marked in byte 255 as in getEntriesAll.
      /// </summary>
      public ArrayList getEntriesSubset(int iteration, int numSub, int thisSub)
      {
         ArrayList result=new ArrayList();
         int i,l,m,bufEntry;
         for(i=0;i<firstFreeBlock;i++)
         {
            blocks[i*blockSize+255]=0;
         }
         for(i=0;i<addressTable.Length/bytesPerAddressEntry;i++)
         {
            l=(addressTable[i*bytesPerAddressEntry]<<16)+(addressTable[i*bytesPerAddressEntry+1]<<8)+addressTable[i*bytesPerAddressEntry+2];
            if(blocks[l*blockSize+255]!=0)
               continue;
            blocks[l*blockSize+255]=1;
            for(m=0;m<blocks[l*blockSize];m++)
            {
               bufEntry=l*blockSize+2+m*entrySize;
               int bucket=blocks[bufEntry+3]>>4;
               if(bucket>MathUtils.maxFileSystemBucket)
                  continue;
               // The low ID byte is rebuilt from the slot index, as in getEntriesAll.
               uint entry=((uint)blocks[bufEntry]<<24)+((uint)blocks[bufEntry+1]<<16)+((uint)blocks[bufEntry+2]<<8)+(uint)(i&0xff);
               uint phase=(uint)((1<<bucket)-1);
               if(((uint)iteration & phase)==(entry & phase) && (entry>>10)%(uint)numSub==(uint)thisSub)
                  result.Add(entry);
            }
         }
         return result;
      }
   }
}
