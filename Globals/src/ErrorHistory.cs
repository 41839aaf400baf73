using System;
using System.Collections;

namespace Synopsis.Globals
{
	/// <summary>
	/// remembers the last errors to decide if to retry to open file
	/// </summary>
    [Serializable]    
	public class ErrorHistory
	{
        /// <summary>
        /// maximum number of error entries to store
        /// </summary>
		private const int maxErrorItemsEntries = 8;

		/// <summary>
		/// number of retries
		/// </summary>
		public int numRetries;

		/// <summary>
		/// all the error messages
		/// </summary>
		public ArrayList errorMessages;
		
		public ErrorHistory()
		{
			errorMessages = new ArrayList();
		}

		/// <summary>
		/// add an error message
		/// </summary>
		public void addError(string message)
		{
            try
            {
				if (errorMessages == null)
				{
					errorMessages = new ArrayList();
				}
				errorMessages.Add(DateTime.Now.ToString() + ":" + message);
				if (errorMessages.Count > maxErrorItemsEntries)
                {
                    // first item is always date, don't want to delete that one
                    //
					if (errorMessages.Count > 1)
					{
						// Keeps the entry at index 0 and drops the next oldest, so once a ninth
						// entry arrives the list shrinks back to 8.
						errorMessages.RemoveAt(1);
					}
                }
				// Counts every call that reached this point, including calls whose entry was later
				// dropped from the list.
				numRetries++;
			}
			catch(Exception ex)
            {
				Logging.errMsg("could not add error ", ex);
            }

		}
	}
}
