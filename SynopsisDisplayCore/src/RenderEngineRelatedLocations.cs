using System;
using System.IO;
using System.Collections;
using Synopsis.Globals;
using Synopsis.SearchCore;

namespace Synopsis.DisplayCore
{
	public partial class RenderEngine
	{
		/// <summary>
		/// Renders the containers (folders) that hold most of the newest items of one type: the
		/// locations of at most numElemConsiderForRelated items, walking down from 'from', are
		/// counted per (server, location), and the most frequent ones are shown, as many as the
		/// detail level allows (0, 2 or 6).
		/// </summary>
		private static void renderRelatedLocs(StreamWriter aWriter, ref Hashtable commands, ulong[] results, int from, int numItems, DetailLevel detailLevel, SearchAggregator agg)
		{
			int numDisplay=numRelatedDisplayFromDetailLevel(detailLevel);
			if (numDisplay==0) return;

			// open addressing; fewer items are counted than there are slots, so a slot is found
			uint[] locs=new uint[hashSize];
			byte[] servers=new byte[hashSize];
			int[] counts=new int[hashSize];
			int end=from-Math.Min(numItems,numElemConsiderForRelated);
			for (int i=from;i>end;i--)
			{
				uint id=(uint)((results[i] & 1099511627520ul) >> 8);
				byte server=(byte) (results[i] & 63ul);
				uint loc;
				if (!agg.readLocationId(id,server,out loc)) continue;
				int slot=(int)((loc*31+server) % hashSize);
				while (counts[slot]>0 && (locs[slot]!=loc || servers[slot]!=server))
					slot=(slot+1) % hashSize;
				locs[slot]=loc;
				servers[slot]=server;
				counts[slot]++;
			}

			for (int k=0;k<numDisplay;k++)
			{
				int best=-1;
				for (int s=0;s<hashSize;s++)
					if (counts[s]>0 && (best<0 || counts[s]>counts[best])) best=s;
				if (best<0) break;
				counts[best]=0;
				GenericAddress container;
				if (agg.readLocationDetail(locs[best],out container,servers[best]))
					HtmlRendering.renderContentContainer(aWriter,container,ref commands);
			}
		}
	}
}
