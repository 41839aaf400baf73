/*
 * Loads a table of (cache id, location id) pairs, sorted by cache id, from the byte layout written
 * by LocationBufferIeCacheWriter, taken either from a file or from a byte array. It answers
 * lookups by cache id. Lookups can mark entries as seen, and hasRemainingSynIds and
 * getRemainingSynIds then report the entries never marked. Any load failure leaves initialized
 * false, and lookups then return false.
 */
using System;
using System.IO;

using Synopsis.Globals;

namespace Synopsis.IndexerCore
{
	/// <summary>
	/// Summary description for LocationBufferIeCacheReader.
	/// </summary>
	public class LocationBufferIeCacheReader
	{
		private uint[] cacheIds;
		private uint[] locationInfo;
		private byte[] hasSeen;
		private bool initOK=false;
		private int numEntries;
		
		public LocationBufferIeCacheReader(string path)
		{
			FileStream locationFile = null;
			try
			{
				// Opens with FileShare.None, so the file cannot be opened by others while it is
				// loaded.
				locationFile = new FileStream(path,FileMode.Open, FileAccess.Read,FileShare.None);
				byte[] buffer = new byte[locationFile.Length];
				locationFile.Read(buffer,0,(int)locationFile.Length);
				locationFile.Close();
				locationFile=null;
				init(ref buffer);
			} 
			catch (Exception e)
			{
				Logging.errMsg("could not init", e);
				initOK=false;
			}
			finally
			{
				if (locationFile!=null)
					locationFile.Close();
			}
		}
		
		public LocationBufferIeCacheReader(ref byte[] content)
		{
			init(ref content);
		}

		/// <summary>
		/// Expected layout: byte 0 is the type tag, bytes 1-4 the total length and bytes 5-8 the
		/// entry count, both big-endian, then 8 bytes per entry. Two entries give 9+16 = 25 bytes.
		/// </summary>
		private void init (ref byte[] content) 
		{
			try
			{
				if (content==null)
				{
					initOK=false;
					Logging.errMsg("invalid init in ie history buffer reader");
					return;
				}
				if (content.Length<10)
				{
					initOK=false;
					Logging.errMsg("invalid init in ie history buffer reader, content len");
					return;
				}
				if (content[0]!=(byte)Synopsis.Globals.LocationType.IeCache)
				{
					initOK=false;
					Logging.errMsg("invalid init in ie cache buffer reader, loc type");
					return;
				}
				int locLen = content[1]<<24|content[2]<<16|content[3]<<8|content[4];
				// Only a declared length larger than the buffer is rejected. Trailing bytes past
				// locLen are ignored.
				if (locLen>content.Length)
				{
					initOK=false;
					Logging.errMsg("invalid init in IE cache buffer reader, buf len");
					return;
				}
				this.numEntries=content[5]<<24|content[6]<<16|content[7]<<8|content[8];
				if (locLen!=getNumBytesRequired(numEntries))
				{
					initOK=false;
					this.numEntries=0;
					Logging.errMsg("length does not match num entries");
					return;
				}
				// With zero entries the arrays stay null, yet initOK becomes true; getSynId and
				// the remaining-id members guard on numEntries, not on the arrays.
				if (this.numEntries>0) 
				{
					this.cacheIds = new uint[numEntries];
					this.locationInfo = new uint[numEntries];
					this.hasSeen = new byte[numEntries];
					int c=9;
					for (int i=0;i<this.numEntries;++i) 
					{
						cacheIds[i]=((uint)content[c]<<24 |(uint)content[c+1]<<16 | (uint)content[c+2]<<8| (uint)content[c+3]);
						c+=4;
						locationInfo[i]=((uint)content[c]<<24 |(uint)content[c+1]<<16 | (uint)content[c+2]<<8| (uint)content[c+3]);
						c+=4;
					}
				}
				initOK=true;
			} 
			catch (Exception e)
			{
				Logging.errMsg("could not init correctly, library partially invalid", e);
				initOK=false;
			}
		}

		private int getNumBytesRequired(int numEntries) 
		{
			return 9+numEntries*(4+4); //::entries
		}
		
		public bool getSynId(uint id, bool setMarker, out uint locationID) 
		{
			locationID=0;
			if (!initOK || numEntries==0)
				return false;
			// BinarySearch requires cacheIds in ascending order, which the writer ensures by
			// sorting before it serializes. If an id appears twice, either matching index may be
			// returned.
			int idx = Array.BinarySearch(cacheIds,id);
			if (idx>=0) 
			{
				locationID=locationInfo[idx];
				if (setMarker)
					hasSeen[idx]=1;
				return true;
			}
			return false;
		}

		public bool initialized 
		{
			get { return this.initOK; }
		}
		
		public bool hasRemainingSynIds 
		{
			get
			{
				for (int i=0;i<numEntries;++i)
					if (hasSeen[i]==0)
						return true;
				return false;
			}
		}

		/// <summary>
		/// Makes two passes, first counting the unmarked entries and then copying them, so the
		/// output keeps ascending cache id order. It returns false with null arrays when every
		/// entry was marked.
		/// </summary>
		public bool getRemainingSynIds(out uint[] contentIds, out uint[] locationId)
		{
			int num = 0;				
			for (int i=0;i<numEntries;++i)
				if (hasSeen[i]==0)
					num++;
			if (num==0) 
			{
				contentIds=null;
				locationId=null;
				return false;
			}
			
			contentIds=new uint[num];
			locationId=new uint[num];
			int j=0;
			for (int i=0;i<numEntries;++i)
				if (hasSeen[i]==0) 
				{
					contentIds[j]=cacheIds[i];
					locationId[j]=locationInfo[i];
					++j;
				}
			return true;
		}
	}
}
