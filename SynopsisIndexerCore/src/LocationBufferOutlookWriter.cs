/*
 * Builds the location record of one Outlook folder in a single growable byte buffer. The record
 * starts with a type tag and a total length, then a header of folder name, profile, folder item id
 * and store id, then one variable-length record per message. Calls go writeHeader, then
 * writeEmailLocation any number of times, then writeFooter, which fills in the total length;
 * callers then read Buffer up to Length. An exception in a write clears initialized, and later
 * message writes are skipped.
 */
using System;
using System.Text;
using System.Collections;

using Synopsis.Globals;

namespace Synopsis.IndexerCore
{
	/// <summary>
	/// Summary description for LocationBufferOutlookWriter.
	/// </summary>
	public class LocationBufferOutlookWriter
	{
		private byte[] bufferLocation;
		private int bufferLocationPos;
		/// <summary>
		/// Offset where message records begin, set by writeHeader. It stays Int32.MaxValue until
		/// then.
		/// </summary>
		private int posMessageInfo;
		private bool initOk=true;

		public LocationBufferOutlookWriter()
		{
			bufferLocation=new byte[32*1024];
			bufferLocationPos=0;
			posMessageInfo=Int32.MaxValue;
		}

		/// <summary>
		/// Each field gets a 2-byte big-endian length prefix, and the strings are encoded as UTF-8.
		/// GetBytes writes just past the prefix slot, and the prefix is filled in afterwards with
		/// the actual byte count. No ensureSpace call is made here, so the header must fit in the
		/// initial 32 KB; otherwise the write throws and initialized becomes false.
		/// </summary>
		public void writeHeader(string profile, string folderName, byte[] folderItemID, byte[] folderStoreID)
		{
			try 
			{
				UTF8Encoding utf8 = new UTF8Encoding();

				bufferLocation[0]=(byte)LocationType.Outlook;
				// Bytes 1-4 are skipped here and filled in by writeFooter.
				bufferLocationPos=5; //header
				
				int byteNum;
				if (folderName==null || folderName==String.Empty)
				{
					byteNum=0;
				}
				else
				{
					byteNum = utf8.GetBytes(folderName, 0, folderName.Length, bufferLocation, bufferLocationPos+2);
				}
				bufferLocation[bufferLocationPos]=(byte)(byteNum>>8);
				bufferLocation[bufferLocationPos+1]=(byte)(byteNum & 0xff);
				bufferLocationPos+=2+byteNum;

				if (profile==null || profile==String.Empty)
				{
					byteNum=0;
				}
				else
				{
					byteNum = utf8.GetBytes(profile, 0, profile.Length, bufferLocation, bufferLocationPos+2);
				}
				bufferLocation[bufferLocationPos]=(byte)(byteNum>>8);
				bufferLocation[bufferLocationPos+1]=(byte)(byteNum & 0xff);
				bufferLocationPos+=2+byteNum;
				
				bufferLocation[bufferLocationPos]=(byte)(folderItemID.Length>>8);
				bufferLocation[bufferLocationPos+1]=(byte)(folderItemID.Length & 0xff);
				bufferLocationPos+=2;
				for (int i=0;i<folderItemID.Length;++i) 
				{
					bufferLocation[bufferLocationPos+i]=folderItemID[i];
				}
				bufferLocationPos+=folderItemID.Length;
				
				bufferLocation[bufferLocationPos]=(byte)(folderStoreID.Length>>8);
				bufferLocation[bufferLocationPos+1]=(byte)(folderStoreID.Length & 0xff);
				bufferLocationPos+=2;
				for (int i=0;i<folderStoreID.Length;++i) 
				{
					bufferLocation[bufferLocationPos+i]=folderStoreID[i];
				}
				bufferLocationPos+=folderStoreID.Length;
				posMessageInfo=bufferLocationPos;
			} 
			catch (Exception e)
			{
				Logging.errMsg("severe error in write outlook header ", e);
				initOk=false;
			}
		}
		
		/// <summary>
		/// Grows by the larger of the shortfall and the current length, so the buffer at least
		/// doubles. With length 32768, pos 32000 and 1000 bytes needed, the shortfall is 232, so it
		/// grows by 32768 to 65536. Only bytes up to bufferLocationPos are copied.
		/// </summary>
		private void ensureSpace(int bytesReq) 
		{
			try 
			{
				if (bytesReq>bufferLocation.Length-bufferLocationPos) 
				{
					int extAmount = System.Math.Max(bytesReq - (bufferLocation.Length-bufferLocationPos), bufferLocation.Length);
					Logging.infoMsg("bufferlocation too small, expand; old len: "+bufferLocation.Length+" delta:"+extAmount);
					byte[] newBufLoc = new byte[bufferLocation.Length+extAmount];
					for (int i=0;i<bufferLocationPos;++i)
						newBufLoc[i]=bufferLocation[i];
					bufferLocation=newBufLoc;
				}
			} 
			catch (Exception e)
			{
				Logging.errMsg( "severe error in ensure space", e);
			}
		}
		
		/// <summary>
		/// Copies a record that is already encoded, adding no length prefix of its own.
		/// </summary>
		public void writeEmailLocation(byte[] buffer, int from, int len)
		{
			if (!initOk) return;
			ensureSpace(len);
			try 
			{
				for (int i=0;i<len;++i) 
				{
					bufferLocation[bufferLocationPos+i]=buffer[from+i];
				}
				bufferLocationPos+=len;
			} 
			catch (Exception e)
			{
				Logging.errMsg( "could not write location", e);
				initOk=false;
			}
		}

		/// <summary>
		/// Record: 4-byte total length (counting itself), 4-byte message id, 1-byte id length, the
		/// id bytes and a 1-byte attachment count. Each attachment then adds a 4-byte content id, a
		/// 4-byte filename id, a 2-byte filename length and the filename. An id of 10 bytes with no
		/// attachments gives 4+4+1+10+1 = 20.
		/// </summary>
		public void writeEmailLocation(uint synMsgId, byte[] msgIds, int startPosMsgId, byte lenMsgId, ArrayList attachments)
		{
			if (!initOk) return;
			try 
			{
				int bytesReq=4 + 4+1+lenMsgId+1; //  4(:=length)  4(synMsgId)+ 1(idLen) + lenMsgId(msgIds) + 1(numAttm)
				int numAttmsc;
				if (attachments==null)
				{
					numAttmsc=0;
				}
				else
				{
					numAttmsc = attachments.Count;
				}
				// The count must fit in one byte, so attachments past 255 are removed from the
				// caller's own list.
				if (numAttmsc>255) 
				{
					attachments.RemoveRange(255, numAttmsc-255);
					numAttmsc=255;
				}
				if (numAttmsc>0) 
				{
					for (int i=0;i<numAttmsc;++i) 
					{
						bytesReq+=4+4+2+((OutlookAttachment)attachments[i]).filenameArr.Length; //contentID(4)+filenameID(4)+lenFilename(2)+filename
					}
				}
				ensureSpace(bytesReq);
				
				bufferLocation[bufferLocationPos]=(byte)(bytesReq>>24);
				bufferLocation[bufferLocationPos+1]=(byte)(bytesReq>>16 & 0xff);
				bufferLocation[bufferLocationPos+2]=(byte)(bytesReq>>8 & 0xff);
				bufferLocation[bufferLocationPos+3]=(byte)(bytesReq & 0xff);
				bufferLocation[bufferLocationPos+4]=(byte)(synMsgId>>24);
				bufferLocation[bufferLocationPos+5]=(byte)(synMsgId>>16 & 0xff);
				bufferLocation[bufferLocationPos+6]=(byte)(synMsgId>>8 & 0xff);
				bufferLocation[bufferLocationPos+7]=(byte)(synMsgId & 0xff);
				bufferLocation[bufferLocationPos+8]=lenMsgId;
				bufferLocationPos+=9;							
				for (int i=0;i<lenMsgId;++i) 
				{
					bufferLocation[bufferLocationPos+i]=msgIds[startPosMsgId+i];
				}
				bufferLocationPos+=lenMsgId;
				bufferLocation[bufferLocationPos]=(byte)numAttmsc;
				bufferLocationPos+=1;
				if (numAttmsc>0) 
				{
					for (int i=0;i<numAttmsc;++i) 
					{
						OutlookAttachment oa = (OutlookAttachment)attachments[i];
						bufferLocation[bufferLocationPos]=(byte)(oa.contentID>>24);
						bufferLocation[bufferLocationPos+1]=(byte)(oa.contentID>>16& 0xff);
						bufferLocation[bufferLocationPos+2]=(byte)(oa.contentID>>8& 0xff);
						bufferLocation[bufferLocationPos+3]=(byte)(oa.contentID& 0xff);
						bufferLocation[bufferLocationPos+4]=(byte)(oa.filenameID>>24);
						bufferLocation[bufferLocationPos+5]=(byte)(oa.filenameID>>16& 0xff);
						bufferLocation[bufferLocationPos+6]=(byte)(oa.filenameID>>8& 0xff);
						bufferLocation[bufferLocationPos+7]=(byte)(oa.filenameID& 0xff);
						bufferLocation[bufferLocationPos+8]=(byte)(oa.filenameArr.Length>>8);
						bufferLocation[bufferLocationPos+9]=(byte)(oa.filenameArr.Length& 0xff);
						bufferLocationPos+=10;
						for (int j=0;j<oa.filenameArr.Length;++j)
						{
							bufferLocation[bufferLocationPos+j]=oa.filenameArr[j];
						}
						bufferLocationPos+=oa.filenameArr.Length;
					}
				}
			} 
			catch (Exception e)
			{
				Logging.errMsg( "error in write email loc", e);
				initOk=false;
			}
		}

		public Int32 Length 
		{
			get { return bufferLocationPos; }
		}

		public bool initialized 
		{
			get { return initOk; }
		}

		/// <summary>
		/// Returns the internal array itself, which is usually longer than Length. Only the first
		/// Length bytes are meaningful.
		/// </summary>
		public byte[] Buffer 
		{
			get { return bufferLocation;}
		}

		/// <summary>
		/// Must be called last. The stored length is the whole buffer position, covering the type
		/// tag and header as well as the message records.
		/// </summary>
		public void writeFooter()
		{
			try 
			{
				//final :=length in bytes
				bufferLocation[1]=(byte)(bufferLocationPos>>24);
				bufferLocation[2]=(byte)(bufferLocationPos>>16 & 0xff);
				bufferLocation[3]=(byte)(bufferLocationPos>>8 & 0xff);
				bufferLocation[4]=(byte)(bufferLocationPos & 0xff);

			}
			catch (Exception e)
			{
				Logging.errMsg("error in writing footer", e);
				initOk=false;
			}
		}
		
	}
}
