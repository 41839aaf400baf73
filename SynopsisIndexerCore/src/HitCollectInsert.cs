using System;

namespace Synopsis.IndexerCore
{
	/// <summary>
	/// Second half of HitCollect: putting ids and hits into a block (layout in FwdQueue.cs).
	/// </summary>
	public partial class HitCollect
	{
		/// <summary>
		/// Finds the id (bytes 0-3; byte 4 is given by the block) in the block or appends it with
		/// no hits; a block that already holds 10 ids is flushed first. Returns the id's slot.
		/// </summary>
		private int insertId(byte[] id, int blockStart)
		{
			int numIds = content[blockStart];
			for (int i = 0; i < numIds; i++)
			{
				int p = getIdPos(blockStart, i);
				if (content[p] == id[0] && content[p + 1] == id[1] && content[p + 2] == id[2] && content[p + 3] == id[3])
				{
					return i;
				}
			}
			if (numIds == maxNumIdPerBlock)
			{
				freeBlock(blockStart);
				numIds = 0;
			}
			Array.Copy(id, 0, content, getIdPos(blockStart, numIds), 4);
			content[getNrHitsPos(blockStart, numIds)] = 0;
			content[blockStart] = (byte)(numIds + 1);
			return numIds;
		}

		/// <summary>
		/// Appends a hit to the slot's list. A list grows to the next power of two and the lists
		/// after it move up; when the block has no room left it is flushed and the id starts over
		/// in slot 0.
		/// </summary>
		private void insertHit(int blockStart, int idNr, byte hit1, byte hit2)
		{
			int delta = deltaSpaceRequiredForInsert(blockStart, idNr, false);
			if (delta > getHitsLeft(blockStart))
			{
				byte[] id = new byte[4];
				Array.Copy(content, getIdPos(blockStart, idNr), id, 0, 4);
				// a word id without hits is the one just appended: drop it instead of flushing it
				if (hitsAllocatedAtPos(blockStart, idNr) == 0)
				{
					content[blockStart]--;
				}
				freeBlock(blockStart);
				idNr = insertId(id, blockStart);
				delta = deltaSpaceRequiredForInsert(blockStart, idNr, false);
			}
			if (delta > 0)
			{
				int from = getHitlistStartPosIdnr(blockStart, idNr + 1);
				int end = getHitlistStartPosIdnr(blockStart, content[blockStart]);
				Array.Copy(content, from, content, from + 2 * delta, end - from);
				content[getHitsLeftPos(blockStart)] -= (byte)delta;
			}
			int pos = getHitlistInsertPosIdnr(blockStart, idNr);
			content[pos] = hit1;
			content[pos + 1] = hit2;
			content[getNrHitsPos(blockStart, idNr)]++;
		}
	}
}
