namespace Synopsis.SearchCore
{
	/// <summary>
	/// RevFwder is responsible for finding the next term given a target in its term list.
	/// RevFwder assumes that the list is sorted.
	/// <remarks>An efficient search algorithm finds the next term in the sorted list given a target term
	/// and removes it.  Each cursor may allocate one.  Each search manager allocates one.  Each term
	/// that is saved in the global result list must allocate one.
	/// </remarks>
	/// </summary>
	public class RevFwder
	{
		private byte[] myContent;
		private int numIDs;
		private int curEntry;

		/// <summary>
		/// Initializes a new instance of the <see cref="RevFwder"/> class.
		/// </summary>
		/// <param name="content">The byte array for the specific term.</param>
		public RevFwder( byte[] content, int numWordId ) {
			myContent = content;
			numIDs = numWordId;
			curEntry = 0;
		}

		/// <summary>
		/// Determines whether the <see cref="RevFwder"/> is at the end of the list.  In essence, this is the EOF for this term.
		/// </summary>
		/// <returns>
		/// 	<c>true</c> if this is the last element in the list; otherwise, <c>false</c>.
		/// </returns>
		public bool isEof() {
			return curEntry >= numIDs;
		}

		/// <summary>
		/// Advances to the next available term in the list.
		/// </summary>
		/// <param name="resID">The resID parameter can be used to pass a new word id.</param>
		/// <returns>True if the advance is successful; otherwise, false.</returns>
		public bool advanceToNext( ref uint resID ) {
			// The entry is advanced first, so the entry at position 0 is never returned by this
			// method; it is reached only through advanceToId.
			curEntry++;
			if( curEntry >= numIDs ) {
				return false;
			}
			// Entry n starts at byte 4 + n * 4: entry 2 starts at byte 12.
			int pos = 4 + curEntry * 4;
			resID = ( ( (uint)myContent[pos] ) << 24 )
						+ ( ( (uint)myContent[pos + 1] ) << 16 )
						+ ( ( (uint)myContent[pos + 2] ) << 8 )
						+ myContent[pos + 3];
			return true;
		}

		/// <summary>
		/// Searches for the desired id in the linear list.  If the id does not
		/// exist, the id with the next largest value is returned in the id parameter.
		/// </summary>
		/// <param name="id">Current desired wordID.</param>
		/// <returns>New found ID.</returns>
		public bool advanceToId( uint id, ref uint resID ) {
			// Does not move past the returned entry, so calling again with the same id returns the
			// same result. The list must be sorted ascending for "next larger" to hold.
			while( curEntry < numIDs ) {
				int pos = 4 + curEntry * 4;
				resID = ( ( (uint)myContent[pos] ) << 24 )
							+ ( ( (uint)myContent[pos + 1] ) << 16 )
							+ ( ( (uint)myContent[pos + 2] ) << 8 )
							+ myContent[pos + 3];
				if( resID >= id ) {
					return true;
				}
				curEntry++;
			}
			// When the list runs out, resID keeps the last id read, which is smaller than id, so
			// callers must rely on the return value.
			return false;         //do not return result id -> had next larger id
		}
	}
}
