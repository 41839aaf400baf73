using System;
using System.IO;
using System.Collections.Generic;
using Synopsis.Globals;
using Synopsis.Exceptions;



namespace Synopsis.IndexerCore
{
	/// <summary>
	/// First stage of the reverse pass - reads the forward info file (number of hits per level)
	/// and holds the pointer table used while building the reverse file.
	/// </summary>
	public class ReverserFirst {
		private const int revBufferSize=131072;
		private const int defaultRevTableBlockSize= 4096;
		private const int defaultSizeHitSortArray=32768;
    
		private int[] numhits;
		//pointer tables
		private FileHashTable myPointerRev;
		private ushort[] hitsSort;
    
		public ReverserFirst(FileHashTable pointerRev, string filePathInfoFile)
		{
			hitsSort = new ushort[defaultSizeHitSortArray];
			this.myPointerRev = pointerRev;


			//init constructor - initialize the fwd info file input (numhits array)
			numhits = new int[256];
			byte[] buffer = new byte[256 * 4];
			FileStream tempIn = null;
			try
			{
				tempIn = new FileStream(filePathInfoFile, FileMode.Open, FileAccess.Read);
				// The file must match FwdQueue.close: 256 big-endian 4-byte counts; a shorter file
				// leaves zeros in the missing counts.
				tempIn.Read(buffer, 0, 1024);
				int i;
				for (i = 0; i < 256; i++)
				{
					numhits[i] = (buffer[i * 4] << 24) + (buffer[i * 4 + 1] << 16) + (buffer[i * 4 + 2] << 8) + buffer[i * 4 + 3];
				}

			}
			catch (Exception e)
			{
				Logging.errMsg("err before rethrow",e);
				throw new ExceptionIndexer("could not read or build fwd info file in reverser", e);
			}
			finally
			{
				if (tempIn !=null)
				{
					tempIn.Close();
				}
			}
		}

		/// <summary>
		/// First build: sorts the forward records (format: FwdQueue.addHits, then the record count
		/// BE4) by key and doc id, appends one reverse list per key to rev_{key[4] &amp; (numRev-1)}.bin
		/// and queues key -> list offset in the async pointer file. totalSlots/slot only number
		/// this part among all parts.
		/// </summary>
		public void processFwd(byte[] fwd, string indexDir, int numRev, int totalSlots, int slot)
		{
			process(fwd, indexDir, numRev, false);
		}

		/// <summary>
		/// Update run: as processFwd, but a key the pointer table already has gets its old list
		/// merged in (ids stay ascending and unique, a doc id in both keeps the new entry); the
		/// merged list is appended and the pointer updated, a new key is inserted.
		/// </summary>
		public void processFwdUpdate(byte[] fwd, string indexDir, int numRev, int totalSlots, int slot)
		{
			process(fwd, indexDir, numRev, true);
		}

		// A reverse list is [total length BE4, header included] and its entries in ascending doc id:
		// n-gram keys (key[0] >= 128) [id BE4]; word keys [id BE4][count, or 0 and count BE4]
		// [count hits of 2 bytes, sorted ascending].
		private void process(byte[] fwd, string indexDir, int numRev, bool isUpdate)
		{
			int end = fwd.Length - 4;
			int[] recs = new int[(int)readBE4(fwd, end)];
			int numRecs = 0;
			for (int p = 0; p < end; p += 10 + 2 * fwd[p + 9])
			{
				recs[numRecs++] = p;
			}
			Array.Sort(recs, 0, numRecs, Comparer<int>.Create((a, b) => {
				for (int j = 0; j < 9; j++)
				{
					if (fwd[a + j] != fwd[b + j])
					{
						return fwd[a + j] - fwd[b + j];
					}
				}
				return a - b;
			}));

			FileStream[] revs = new FileStream[numRev];
			MemoryStream list = new MemoryStream();
			MemoryStream merged = new MemoryStream();
			byte[] key = new byte[5];
			byte[] ptr = new byte[4];
			byte[] old = new byte[defaultRevTableBlockSize];
			try
			{
				int i = 0;
				while (i < numRecs)
				{
					int k0 = recs[i];
					bool isNgram = fwd[k0] >= 128;
					list.SetLength(0);
					list.Write(ptr, 0, 4);
					while (i < numRecs && sameBytes(fwd, recs[i], k0, 5))
					{
						int d0 = recs[i];
						int nh = 0;
						for (; i < numRecs && sameBytes(fwd, recs[i], d0, 9); i++)
						{
							int r = recs[i];
							int c = fwd[r + 9];
							if (nh + c > hitsSort.Length)
							{
								Array.Resize(ref hitsSort, Math.Max(2 * hitsSort.Length, nh + c));
							}
							for (int j = 0; j < c; j++)
							{
								hitsSort[nh++] = (ushort)((fwd[r + 10 + 2 * j] << 8) | fwd[r + 11 + 2 * j]);
							}
						}
						list.Write(fwd, d0 + 5, 4);
						if (!isNgram)
						{
							Array.Sort(hitsSort, 0, nh);
							if (nh < 256)
							{
								list.WriteByte((byte)nh);
							}
							else
							{
								list.WriteByte(0);
								writeBE4(list, (uint)nh);
							}
							for (int j = 0; j < nh; j++)
							{
								list.WriteByte((byte)(hitsSort[j] >> 8));
								list.WriteByte((byte)hitsSort[j]);
							}
						}
					}

					int revNum = fwd[k0 + 4] & (numRev - 1);
					if (revs[revNum] == null)
					{
						revs[revNum] = new FileStream(FileNames.getRevFilePath(indexDir, revNum), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, revBufferSize);
					}
					FileStream rev = revs[revNum];
					byte[] buf = list.GetBuffer();
					int len = (int)list.Length;
					bool found = false;
					if (isUpdate)
					{
						Array.Copy(fwd, k0, key, 0, 5);
						found = myPointerRev.getEntry(key, ptr);
						if (found)
						{
							rev.Seek(readBE4(ptr, 0), SeekOrigin.Begin);
							readFully(rev, old, 0, 4);
							int oldLen = (int)readBE4(old, 0);
							if (oldLen > old.Length)
							{
								Array.Resize(ref old, oldLen);
							}
							readFully(rev, old, 4, oldLen - 4);
							merged.SetLength(0);
							merged.Write(ptr, 0, 4);
							int a = 4, b = 4, n;
							while (a < oldLen || b < len)
							{
								if (b >= len || (a < oldLen && readBE4(old, a) < readBE4(buf, b)))
								{
									n = entryLen(old, a, isNgram);
									merged.Write(old, a, n);
									a += n;
								}
								else
								{
									if (a < oldLen && readBE4(old, a) == readBE4(buf, b))
									{
										a += entryLen(old, a, isNgram);
									}
									n = entryLen(buf, b, isNgram);
									merged.Write(buf, b, n);
									b += n;
								}
							}
							buf = merged.GetBuffer();
							len = (int)merged.Length;
						}
					}
					putBE4(buf, len);
					int offset = (int)rev.Seek(0, SeekOrigin.End);
					rev.Write(buf, 0, len);
					if (!isUpdate)
					{
						myPointerRev.insertEntryAsync(fwd, k0, offset);
					}
					else
					{
						putBE4(ptr, offset);
						if (found)
						{
							myPointerRev.updateEntry(key, ptr);
						}
						else
						{
							myPointerRev.insertEntry(key, ptr);
						}
					}
				}
			}
			catch (Exception e)
			{
				Logging.errMsg("err before rethrow", e);
				throw new ExceptionIndexer("could not write reverse lists", e);
			}
			finally
			{
				for (int r = 0; r < numRev; r++)
				{
					if (revs[r] != null)
					{
						revs[r].Close();
					}
				}
			}
		}

		private static bool sameBytes(byte[] b, int p1, int p2, int n)
		{
			for (int j = 0; j < n; j++)
			{
				if (b[p1 + j] != b[p2 + j])
				{
					return false;
				}
			}
			return true;
		}

		private static uint readBE4(byte[] b, int p)
		{
			return ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];
		}

		private static void putBE4(byte[] b, int v)
		{
			b[0] = (byte)(v >> 24);
			b[1] = (byte)(v >> 16);
			b[2] = (byte)(v >> 8);
			b[3] = (byte)v;
		}

		private static void writeBE4(Stream s, uint v)
		{
			s.WriteByte((byte)(v >> 24));
			s.WriteByte((byte)(v >> 16));
			s.WriteByte((byte)(v >> 8));
			s.WriteByte((byte)v);
		}

		//bytes of the list entry at p
		private static int entryLen(byte[] b, int p, bool isNgram)
		{
			if (isNgram)
			{
				return 4;
			}
			return b[p + 4] != 0 ? 5 + 2 * b[p + 4] : 9 + 2 * (int)readBE4(b, p + 5);
		}

		private static void readFully(Stream s, byte[] buf, int pos, int count)
		{
			while (count > 0)
			{
				int got = s.Read(buf, pos, count);
				if (got <= 0)
				{
					throw new EndOfStreamException("reverse file truncated");
				}
				pos += got;
				count -= got;
			}
		}
	}
}
