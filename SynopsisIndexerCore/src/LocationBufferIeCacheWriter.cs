/*
 * Collects (content id, location id) pairs in growable parallel arrays and serializes them, sorted
 * by content id, into the byte layout that LocationBufferIeCacheReader parses. addEntry may be
 * called any number of times before writeToStream, which sorts the stored arrays in place.
 */
using System;
using System.IO;

using Synopsis.Globals;

namespace Synopsis.IndexerCore
{
	/// <summary>
	/// Summary description for LocationBufferIeCacheWriter.
	/// </summary>
	public class LocationBufferIeCacheWriter
	{
		private const int defaultNumEntries = 1024;
		private uint[] cacheIds;
		private uint[] locationInfo;
		private int numEntries;
		
		public LocationBufferIeCacheWriter()
		{
			numEntries=0;
			cacheIds = new uint[defaultNumEntries];
			locationInfo = new uint[defaultNumEntries];
		}
		
		/// <summary>
		/// The arrays are doubled as soon as an insert fills them, so the next slot always exists.
		/// The 1024th entry makes numEntries 1024 and grows both arrays to 2048.
		/// </summary>
		public void addEntry(uint contentID, uint locationID) 
		{
			try 
			{
				cacheIds[numEntries]=contentID;
				locationInfo[numEntries]=locationID;
				numEntries++;
				if (numEntries>=cacheIds.Length) 
				{
					Logging.infoMsg("expansion of Ie Cache necessary from "+numEntries);
					uint[] newIds = new uint[cacheIds.Length*2];
					int i;
					for (i=0;i<numEntries;++i)
						newIds[i]=cacheIds[i];
					cacheIds=newIds;

					uint[] newLocationInfo = new uint[locationInfo.Length*2];
					for (i=0;i<numEntries;++i)
						newLocationInfo[i]=locationInfo[i];
					locationInfo=newLocationInfo;
				}
			}
			catch (Exception e)
			{
				Logging.errMsg("severe err in add, data will be corrupted", e);
			}
		}

		public bool writeToStream(Stream dest) 
		{			
			// Sorts keys and their location ids together, over the first numEntries only. The
			// reader depends on this order for its binary search.
			Array.Sort(cacheIds, locationInfo, 0, numEntries);

			int numBytes = getNumBytesRequired(numEntries);
			byte[] requiredBuffer = new byte[numBytes];
			
			//overall header part
			requiredBuffer[0]=(byte)LocationType.IeCache;
			// Total length and count are written big-endian. Three entries give 33 bytes, stored
			// as 0,0,0,33.
			requiredBuffer[1]=(byte)(numBytes>>24);
			requiredBuffer[2]=(byte)(numBytes>>16 & 0xff);
			requiredBuffer[3]=(byte)(numBytes>>8 & 0xff);
			requiredBuffer[4]=(byte)(numBytes & 0xff);
			requiredBuffer[5]=(byte)(numEntries>>24);
			requiredBuffer[6]=(byte)(numEntries>>16 & 0xff);
			requiredBuffer[7]=(byte)(numEntries>>8 & 0xff);
			requiredBuffer[8]=(byte)(numEntries & 0xff);

			int c=9;

			for (int i=0;i<numEntries;++i) 
			{
				requiredBuffer[c]=(byte)(cacheIds[i]>>24);
				requiredBuffer[c+1]=(byte)(cacheIds[i]>>16 & 0xff);
				requiredBuffer[c+2]=(byte)(cacheIds[i]>>8 & 0xff);
				requiredBuffer[c+3]=(byte)(cacheIds[i] & 0xff);
				c+=4;
				requiredBuffer[c]=(byte)(locationInfo[i]>>24);
				requiredBuffer[c+1]=(byte)(locationInfo[i]>>16 & 0xff);
				requiredBuffer[c+2]=(byte)(locationInfo[i]>>8 & 0xff);
				requiredBuffer[c+3]=(byte)(locationInfo[i] & 0xff);
				c+=4;
			}
			// Only the stream write is guarded. A failed write is logged and returns false.
			try
			{
				dest.Write(requiredBuffer, 0, numBytes);
				return true;
			} 
			catch (Exception e) 
			{
				Logging.errMsg("could not persist to locie stream", e);
				return false;
			}
		}
		private int getNumBytesRequired(int numEntries) 
		{
			return 9+numEntries*(4+4); //::entries
		}
	}
}
