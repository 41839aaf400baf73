/*
 * Keeps a bounded back/forward history of objects keyed by string state ids. stateIDs holds the
 * order, availableStates maps each id to its object, and curPos normally sits one past the latest
 * added item. Callers call preparePush before each addItem, so that entries ahead of curPos are
 * pruned or reused. prePreviousItem steps back by two positions to reach the previous state, and
 * the oldest entry is dropped once the capacity is exceeded.
 */
using System;
using System.Collections;

namespace Synopsis.Globals
{
	public class ExtendedStack
	{
		private ArrayList stateIDs;
		/// <summary>
		/// Position in stateIDs. After addItem it equals the count of items up to and including the
		/// latest one.
		/// </summary>
		private int curPos;
		private int myCapacity;
		private Hashtable availableStates;
		public ExtendedStack(int maxCapacity)
		{						
			curPos = 0;
			stateIDs = new ArrayList();
			myCapacity = maxCapacity;
			availableStates = new Hashtable();
		}
		public bool hasItem(string stateID)
		{
			return availableStates.ContainsKey(stateID);
		}
		

		/// <summary>
		/// Drops every entry from curPos onward, unless the id at curPos equals stateID and pruning
		/// is not forced. In that case the existing entry is kept for addItem to step over.
		/// Example: [A,B,C] with curPos 1 and id "X" leaves [A] and curPos 1.
		/// </summary>
		public void preparePush(string stateID, bool forcePrune)
		{
			if (curPos>=stateIDs.Count)
				return;

			if (((string)stateIDs[curPos]==stateID)&&(!forcePrune))
				return;
			//remove states
			for(int i = curPos;i < stateIDs.Count;i++ )
			{
				string key = (string)stateIDs[i];
				availableStates.Remove(key);
			}			
			stateIDs.RemoveRange(curPos,stateIDs.Count-curPos);
		}

		/// <summary>
		/// At the end of the list it appends and advances. Otherwise it only advances, reusing the
		/// entry preparePush kept and ignoring obj. Hashtable.Add throws if the id is already
		/// present.
		/// </summary>
		public void addItem(object obj, string stateID)
		{
			if (curPos==stateIDs.Count)
			{
				stateIDs.Add(stateID);
				availableStates.Add(stateID,obj);
				curPos++;
			}
			else
			{
				curPos++;
			}

			// Example: capacity 2 after adding A, B and C gives count 3 > 2, so A is removed and
			// curPos goes from 3 to 2.
			if (stateIDs.Count > myCapacity)
			{								
				string key = (string)stateIDs[0];
				availableStates.Remove(key);
				stateIDs.RemoveAt(0);
				curPos--;
			}
			
		}
		/// <summary>
		/// curPos is one past the current item, so subtracting 2 reaches the previous item.
		/// Example: [A,B,C] with curPos 3 moves to 1 and returns B.
		/// </summary>
		public object prePreviousItem()
		{
			curPos -=2;
			string lkey = (string)stateIDs[curPos];
			return availableStates[lkey];
		}

		public object getCurrent()
		{
			string lkey = (string)stateIDs[curPos];
			return availableStates[lkey];
		}
		public bool hasPreviousItem()
		{
			return (curPos>0);
		}

		public bool hasNextItem()
		{
			return (curPos < (stateIDs.Count-1));
		}
	}
}
