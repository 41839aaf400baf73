using System;
using System.IO;
using System.Text;

namespace Synopsis.Globals
{
   /// <summary>
   /// Reads the abstract file: bytes 0-3 hold the used length (big endian), then records, either
   /// [type][length BE4][payload] or [type|EncryptedMask][plain length BE4][encrypted length
   /// BE4][AES data][key checksum]. A MemoryHash maps content id -> record offset.
   /// AbstractMgrWriter appends the records.
   /// </summary>
   public class AbstractMgrBase : IDisposable
   {
      private const int keyCheckSumLen=4;

      protected MemoryHash pointerTable;
      protected string myAbstractFile;
      protected string myFilePathAddressTable;
      protected string myFilePathContent;
      protected bool isReadOnly;
      protected FileStream abstractStream;
      protected BufferedStream abstractStreamBuf;
      protected uint nextAppendPosition;
      protected byte[] curAbstract;

      public AbstractMgrBase(string abstractFile,string filePathAddressTable,string filePathContent,bool readOnly)
      {
         myAbstractFile=abstractFile;
         myFilePathAddressTable=filePathAddressTable;
         myFilePathContent=filePathContent;
         isReadOnly=readOnly;
      }

      /// <summary>
      /// Loads the pointer table. A writable manager also opens the abstract file and appends after
      /// its used length; a read-only one opens the file on the first read.
      /// </summary>
      public virtual bool openExisting(bool isVersionA)
      {
         pointerTable=new MemoryHash(myFilePathAddressTable,myFilePathContent,isReadOnly);
         if(!pointerTable.openExisting(isVersionA))
            return false;
         if(isReadOnly)
            return true;
         try
         {
            abstractStream=new FileStream(myAbstractFile,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
            abstractStreamBuf=new BufferedStream(abstractStream,65536);
            byte[] head=new byte[4];
            if(!readBytes(abstractStreamBuf,head,0,4))
               throw new IOException("abstract file too short");
            nextAppendPosition=((uint)head[0]<<24)+((uint)head[1]<<16)+((uint)head[2]<<8)+head[3];
            return true;
         }
         catch(Exception ex)
         {
            Logging.errMsg("could not open abstract file",ex);
            Dispose();
            return false;
         }
      }

      public void Dispose()
      {
         if(abstractStreamBuf!=null)
            abstractStreamBuf.Close();
         if(abstractStream!=null)
            abstractStream.Close();
         abstractStreamBuf=null;
         abstractStream=null;
      }

      /// <summary>
      /// Closes the file a read-only manager opened; the next read opens it again.
      /// </summary>
      public void closeReadOnlyStream()
      {
         if(isReadOnly)
            Dispose();
      }

      /// <summary>
      /// Stored after an encrypted record so a reader can tell whether its key fits.
      /// </summary>
      protected byte[] getKeyCheckSum(byte[] key)
      {
         byte[] hash=Crypter.getEncryptionHash(key,0,key.Length);
         if(hash==null)
            return null;
         byte[] sum=new byte[keyCheckSumLen];
         Array.Copy(hash,sum,keyCheckSumLen);
         return sum;
      }

      private static bool readBytes(Stream s,byte[] buf,int from,int len)
      {
         while(len>0)
         {
            int n=s.Read(buf,from,len);
            if(n<=0)
               return false;
            from+=n;
            len-=n;
         }
         return true;
      }

      /// <summary>
      /// Puts the record of contentID into content as [type][plain payload] and returns its length
      /// (0 when there is none). An encrypted record needs the key it was written with.
      /// </summary>
      public int readAbstract(uint contentID,ref byte[] content,byte[] key)
      {
         uint pointer=0;
         if(pointerTable==null || !pointerTable.getEntry(contentID,ref pointer))
            return 0;
         try
         {
            if(abstractStreamBuf==null)
            {
               abstractStream=new FileStream(myAbstractFile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
               abstractStreamBuf=new BufferedStream(abstractStream,16384);
            }
            abstractStreamBuf.Seek(pointer,SeekOrigin.Begin);
            byte[] head=new byte[9];
            if(!readBytes(abstractStreamBuf,head,0,5))
               return 0;
            byte type=head[0];
            int len=(head[1]<<24)+(head[2]<<16)+(head[3]<<8)+head[4];
            bool encrypted=(type & (byte)Constants.AbstractType.EncryptedMask)!=0;
            if(encrypted)
            {
               type=(byte)(type & ~(byte)Constants.AbstractType.EncryptedMask);
               if(key==null || key.Length!=Crypter.EncryptionKeySize || !readBytes(abstractStreamBuf,head,5,4))
                  return 0;
               int encLen=(head[5]<<24)+(head[6]<<16)+(head[7]<<8)+head[8];
               byte[] enc=new byte[encLen+keyCheckSumLen];
               if(!readBytes(abstractStreamBuf,enc,0,enc.Length))
                  return 0;
               byte[] sum=getKeyCheckSum(key);
               for(int i=0;i<keyCheckSumLen;i++)
               {
                  if(sum==null || sum[i]!=enc[encLen+i])
                     return 0;
               }
               byte[] plain;
               int plainLen;
               if(!Crypter.decrypt(key,enc,0,encLen,out plain,out plainLen) || plainLen<len)
                  return 0;
               if(content==null || content.Length<len+1)
                  content=new byte[len+1];
               Array.Copy(plain,0,content,1,len);
            }
            else
            {
               if(content==null || content.Length<len+1)
                  content=new byte[len+1];
               if(!readBytes(abstractStreamBuf,content,1,len))
                  return 0;
            }
            content[0]=type;
            return len+1;
         }
         catch(Exception ex)
         {
            Logging.errMsg("could not read abstract",ex);
            return 0;
         }
      }

      private static int readInt(byte[] c,int pos)
      {
         return (c[pos]<<24)+(c[pos+1]<<16)+(c[pos+2]<<8)+c[pos+3];
      }

      /// <summary>
      /// Splits the payload (from byte 1) into count texts: count big endian lengths, then the UTF-8
      /// texts in that order.
      /// </summary>
      private static string[] decodeTexts(byte[] c,int len,int count)
      {
         string[] res=new string[count];
         int pos=1+count*4;
         for(int i=0;i<count;i++)
         {
            int l=readInt(c,1+i*4);
            if(l<0 || pos+l>len)
               throw new ArgumentException("abstract lengths exceed the record");
            res[i]=Encoding.UTF8.GetString(c,pos,l);
            pos+=l;
         }
         return res;
      }

      /// <summary>
      /// Decodes what readAbstract returned. Text: headline. File text (IM): headline, subtitle.
      /// E-mail: headline, subtitle, sender, recipient. Surf history: headline, subtitle, url.
      /// Unused strings are empty.
      /// </summary>
      public static bool decodeAbstract(ref byte[] content,int len,out string headline,out string subtitle,out string sender,out string recipient,out string url)
      {
         headline=subtitle=sender=recipient=url=String.Empty;
         if(content==null || len<1)
            return false;
         try
         {
            switch((Constants.AbstractType)content[0])
            {
               case Constants.AbstractType.Text:
                  headline=decodeTexts(content,len,1)[0];
                  return true;
               case Constants.AbstractType.IM:
               {
                  string[] t=decodeTexts(content,len,2);
                  headline=t[0]; subtitle=t[1];
                  return true;
               }
               case Constants.AbstractType.EmailItem:
               {
                  string[] t=decodeTexts(content,len,4);
                  headline=t[0]; subtitle=t[1]; sender=t[2]; recipient=t[3];
                  return true;
               }
               case Constants.AbstractType.SurfHistory:
               {
                  string[] t=decodeTexts(content,len,3);
                  headline=t[0]; subtitle=t[1]; url=t[2];
                  return true;
               }
            }
         }
         catch(Exception ex)
         {
            Logging.errMsg("could not decode abstract",ex);
         }
         return false;
      }

      /// <summary>
      /// Writes the small or the large JPEG of a picture record to its temp file.
      /// </summary>
      public static bool decodeAbstractPicture(ref byte[] content,int len,bool isSmall,uint id,out string path)
      {
         path=String.Empty;
         if(content==null || len<9 || content[0]!=(byte)Constants.AbstractType.Image)
            return false;
         int lenSmall=readInt(content,1);
         int lenLarge=readInt(content,5);
         int start=isSmall ? 9 : 9+lenSmall;
         int picLen=isSmall ? lenSmall : lenLarge;
         if(picLen<=0 || lenSmall<0 || lenLarge<0 || 9+lenSmall+lenLarge>len)
            return false;
         try
         {
            string file=FileNames.getTempPathForAbstractPic(id,isSmall);
            using(FileStream fs=new FileStream(file,FileMode.Create,FileAccess.Write))
               fs.Write(content,start,picLen);
            path=file;
            return true;
         }
         catch(Exception ex)
         {
            Logging.errMsg("could not write thumbnail",ex);
            return false;
         }
      }
   }
}
