using System;

namespace Synopsis.SearchCore
{
	/// <summary>
	/// RevFwderWord is responsible for finding the next term given a target in its term list.
	/// RevFwderWord assumes that the list is sorted.
	/// <remarks>An efficient search algorithm finds the next term in the sorted list given a target term
	/// and removes it.  Each cursor may allocate one.  Each search manager allocates one.  Each term
	/// that is saved in the global result list must allocate one.
	/// </remarks>
	/// </summary>
	public class RevFwderWord
	{
		private byte[] myContent;       //the total block content
		private int length;             //the length over all
		private int checkPos;           //the actual byte position in myContent to check next
		private int curEntry;           //the current number of term in the term list for score computing

        //all data relevant for ranking, represents hits per prio
        private int[] numEntryInPrio;
        private int[] startPosPrio;
        private int lastCheckedPrioEntry;

		/// <summary>
		/// Initializes a new instance of the <see cref="RevFwderWord"/> class.
		/// </summary>
		/// <param name="content">The content.</param>
		/// <param name="bytesRead">The bytes read.</param>
		public RevFwderWord( byte[] content, int bytesRead ) {
			myContent = content;
			length = bytesRead;
			curEntry = 0;
			checkPos = 4;
			// Eight priority buckets, one per value of the 3-bit prio field.
			numEntryInPrio = new int[ Consts.numPrios ];
            startPosPrio = new int[ Consts.numPrios ];
        }

        /// <summary>
        /// Returns the number of hits that are stored in a certain priority
        /// </summary>
        /// <param name="aPrio">The priority to get the count for.</param>
        /// <returns>The number of hits with that priority.</returns>
        public int getEntriesInPrio( int aPrio ) {
            return numEntryInPrio[aPrio];
        }

        /// <summary>
        /// Fills numEntryInPrio and startPosPrio for the entry the list stands on, in one scan of
        /// its hits. The hits are sorted as 16-bit numbers, so the hits of one prio lie together
        /// (both prio 0 forms first), positions ascending.
        /// </summary>
        public void readPrios() {
            int hit = checkPos + ( myContent[checkPos + 4] == 0 ? 9 : 5 );
            int end = hit + thisEntryNumHits() * 2;
            Array.Clear( numEntryInPrio, 0, numEntryInPrio.Length );
            lastCheckedPrioEntry = 0;
            for( ; hit < end; hit += 2 ) {
                int prio = ( myContent[hit] & 0x80 ) != 0 ? ( myContent[hit] & 0x70 ) >> 4 : 0;
                if( numEntryInPrio[prio]++ == 0 )
                    startPosPrio[prio] = hit;
            }
        }

        /// <summary>
        /// Adapts the number of checked terms for ranking for the given priority to zero
        /// </summary>
        public void resetCheckedPrio() {
            lastCheckedPrioEntry = 0;
        }

        /// <summary>
        /// Compute the position of this term to its reference term (contented) in the given prio
        /// </summary>
        /// <param name="aPrio">The priority to compute</param>
        /// <param name="referencePos">The reference position (other term)</param>
        /// <returns>The delta between the hit position and the referece position</returns>
        public int getPosClosestPosDelta( int aPrio, int referencePos ) {
            int minDelta = int.MaxValue;
            int delta;
            int curHitPrio = lastCheckedPrioEntry;
            int prio = 0;
            int pos = 0;
            bool found = false;

            while ( ( curHitPrio < numEntryInPrio[aPrio] ) && !found ) {
                getPrioPosFromHit( startPosPrio[aPrio] + curHitPrio * 2, ref prio, ref pos );
                delta = Math.Abs( referencePos - pos );
                if( delta <= minDelta ) {
                    minDelta = delta;
                    lastCheckedPrioEntry = curHitPrio;
                    curHitPrio++;
                } else
                    found = true;                //everything is checked that can have a minDelta smaller than x
            }
            return minDelta;
        }

        /// <summary>
        /// Returns the position of the nth entry in the given prio
        /// </summary>
        /// <param name="aPrio">The prio to use.</param>
        /// <param name="nth">The number of the entry to get the position from.</param>
        /// <param name="resPos">The position.</param>
        /// <returns>False if there is no such position.</returns>
        public bool getNthPosInPrio( int aPrio, int nth, ref int resPos ) {
            int prio=0;
            resPos = 0;
            getPrioPosFromHit( startPosPrio[aPrio] + nth * 2, ref prio, ref resPos );
            // A hit with the position field fully set is the end marker for the bucket: 0x7fff for
            // prio 0 and 0xfff for higher prios.
            if( (prio==0 && resPos ==0x7fff) || (prio>0 && resPos == 0xfff)) {        //buckets are sorted, if a no pos is detected, we are done
                return false;
            }
            return true;
        }

		/// <summary>
		/// Advances to the next available term in the list.
		/// </summary>
		/// <param name="resID">The resID parameter can be used to pass a new word id.</param>
		/// <returns>True if the advance is successful; otherwise, false.</returns>
		public bool advanceToNext( ref uint resID ) {
			if( checkPos >= length )                //EOF for this term occurred
				return false;

			curEntry++;
			// A count byte of 0 means the real hit count is stored big-endian in the next 4 bytes.
			int storeNum = myContent[checkPos + 4];         //1.position in block, 2, 3 - doc id, 4-- store num in prio bucket
			if( storeNum == 0 ) {                         //number of entry can not be determined, we have to read more
				storeNum = ( myContent[checkPos + 5] << 24 ) //number address the position, 9.+ -- stores
							+ ( myContent[checkPos + 6] << 16 )
							+ ( myContent[checkPos + 7] << 8 )
							+ ( myContent[checkPos + 8] );
				// Skips the 4-byte id, the count byte, the 4-byte count and 2 bytes per hit: 3
				// hits give 9 + 6 = 15 bytes.
				checkPos += 9 + storeNum * 2;
			} else {
				// Without the long count: 4-byte id, count byte and 2 bytes per hit, so 3 hits
				// give 5 + 6 = 11 bytes.
				checkPos += 5 + storeNum * 2;
			}

			// Only checkPos < length is checked, so a truncated last entry can still read past
			// length.
			if( checkPos >= length )                //EOF for this term occurred
				return false;

			resID = ( ( (uint)myContent[checkPos] ) << 24 )
						+ ( ( (uint)myContent[checkPos + 1] ) << 16 )
						+ ( ( (uint)myContent[checkPos + 2] ) << 8 )
						+ myContent[checkPos + 3];
			return true;
		}

		//if number read is 0  we had to use the first 4 bytes for the longint number of docs and add bucketlength 8 but minus 4 (because the "read id block") to gain 9 bytes
		//if number read is NOT 0, we have only 4 bytes (1 spare byte) till the next Term. we add 5bytes later

		/// <summary>
		/// Searches for the desired id in the linear list.  If the id does not
		/// exist, the id with the next largest value is returned in the id parameter.
		/// </summary>
		/// <param name="id">Current desired wordID.</param>
		/// <returns>New found ID.</returns>
		public bool advanceToId( uint id, ref uint resID ) {
			// Same entry stride as advanceToNext; it stops on the first id that is at least the
			// target and does not skip that entry.
			while( checkPos < length ) {
				resID = ( ( (uint)myContent[checkPos] ) << 24 )
							+ ( ( (uint)myContent[checkPos + 1] ) << 16 )
							+ ( ( (uint)myContent[checkPos + 2] ) << 8 )
							+ myContent[checkPos + 3];
				if( resID >= id ) {
					return true;
				}
				curEntry++;
				int storeNum = myContent[checkPos + 4];
				if( storeNum == 0 ) {
					storeNum = ( myContent[checkPos + 5] << 24 )
								+ ( myContent[checkPos + 6] << 16 )
								+ ( myContent[checkPos + 7] << 8 )
								+ ( myContent[checkPos + 8] );
					checkPos += 9 + storeNum * 2;
				} else {
					checkPos += 5 + storeNum * 2;
				}
			}
			return false;         //do not return result id -> had next larger id
		}

		/// <summary>
		/// Returns the number of times the word exists in this article.
		/// </summary>
		/// <returns>Frequency of word within the current Doc ID.</returns>
		private int thisEntryNumHits() {
			if( myContent[checkPos + 4] == 0 ) {
				return ( myContent[checkPos + 5] << 24 )
						+ ( myContent[checkPos + 6] << 16 )
						+ ( myContent[checkPos + 7] << 8 )
						+ myContent[checkPos + 8];
			}
			return myContent[checkPos + 4];
		}


        /// <summary>
        /// Returns the number of the bucket for a certain word position.
        /// </summary>
        /// <param name="hitpos">The word position to classify.</param>
        /// <returns>The bucket number associated with the pos.</returns>
        public static int getBucketFromPos( int hitpos ) {
            if( hitpos <= 1 ) return 0;
            if( hitpos <= 4 ) return 1;
            if( hitpos <= 13 ) return 2;
            if( hitpos <= 49 ) return 3;
            if( hitpos <= 181 ) return 4;
            if( hitpos <= 664 ) return 5;
            if( hitpos <= 2435 ) return 6;
            if( hitpos <= 8933 ) return 7;
            if( hitpos <= 32767 ) return 8;
            return 9;

        }

        /// <summary>
        /// Returns the normalized number for buckets, puts all more than x entries in one bucket
        /// </summary>
        /// <param name="numHits">The number of hits with a certain priorirty, not normalized.</param>
        /// <returns>A normalized value for this bucket.</returns>
        public static int normalizeBucketCount( int numHits ) {
            if( numHits <= 5 ) return numHits;
            if( numHits <= 10 ) return 6;
            if( numHits <= 30 ) return 7;
            if( numHits <= 100 ) return 8;
            return 9;
        }

        /// <summary>
        /// Extracts prio and pos from one hit.
        /// </summary>
        /// <param name="prio">The prio of this hit, written to reference.</param>
        /// <param name="hitpos">The position of this hit.</param>
        /// <param name="pos">The position in document.</param>
        private void getPrioPosFromHit( int hitpos, ref int prio, ref int pos ) {
            // The high bit marks the compact form: 3 bits of prio and a 12-bit position. Without
            // it the hit has prio 0 and a 15-bit position.
            if( ( myContent[hitpos] & 0x80 ) >= 0x80 ) {
                prio = ( myContent[hitpos] & 0x70 ) >> 4;
                pos = ( ( myContent[hitpos] & 0x0f ) << 8 ) + myContent[hitpos + 1];
            } else {
                prio = 0;
                pos = ( myContent[hitpos] << 8 ) + myContent[hitpos + 1];
            }
        }

	}                       //eof class RevFwderWord
}
