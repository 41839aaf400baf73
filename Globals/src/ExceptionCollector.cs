/*
 * Keeps the most recent errors in a fixed-size ring of exceptions paired with their log messages.
 * addException writes at curException and wraps to slot 0 when the ring is full. The read methods
 * scan the slots to build a full report, find the newest message, or pick out an IOException.
 * getErrorScenario combines these into a message and a resolution text.
 */
using System;
using System.Text;
using System.IO;
namespace Synopsis.Globals
{
    /// <summary>
    /// collects the last exceptions together with their log messages
    /// </summary>
    public class ExceptionCollector
    {
        private Exception[] exceptions;
        /// <summary>
        /// Parallel to exceptions: slot i holds the message logged with exceptions[i].
        /// </summary>
        private string[] logMsg;
        private int maxNumExceptions = 0;
        /// <summary>
        /// Next slot to write; after each write it points one past the newest entry.
        /// </summary>
        private int curException = 0;
        /// <summary>
        /// Set by the first add, even one with a null exception, and never reset.
        /// </summary>
        private bool hasExceptions = false;
        /// <summary>
        /// initialises the array with a number of exceptions to collect
        /// </summary>
        /// <param name="MaxNumberExceptions"></param>
        public ExceptionCollector(int MaxNumberExceptions)
        {
            this.maxNumExceptions = MaxNumberExceptions;
            this.exceptions = new Exception[this.maxNumExceptions];
            this.logMsg = new string[this.maxNumExceptions];
        }

        public void addException(Exception lastExc, string lastLogMsg)
        {
            this.hasExceptions = true;
            try
            {
                // With a capacity of zero the index is out of range. That exception is swallowed,
                // and the check below keeps curException at 0.
                this.exceptions[this.curException] = lastExc;
                this.logMsg[this.curException] = lastLogMsg;
                this.curException++;
            }
            catch (Exception)
            {
                // not relevant
            }
            // Example with capacity 10: the tenth add moves curException to 10, it wraps to 0, and
            // the eleventh add overwrites the oldest entry.
            if (this.curException >= this.maxNumExceptions)
            {
                this.curException = 0;
            }
        }

        public bool hasErrExceptions()
        {
            return this.hasExceptions;
        }

        private bool hasSystemIoException(out string message)
        {
            try
            {
                for (int i = 0; i < this.maxNumExceptions; i++)
                {
                    // Matches only the exact IOException type, not derived types. The first match
                    // in slot order wins, which is not necessarily the newest.
                    if (this.exceptions[i] != null && this.exceptions[i].GetType() == typeof(IOException))
                    {
                        message = this.exceptions[i].Message;
                        return true;
                    }
                }
                message = string.Empty;
                return false;
            }
            catch (Exception)
            {
                // not relevant
            }
            message = string.Empty;
            return false;
        }

        public string getFullExceptionInfo()
        {
            StringBuilder sb = new StringBuilder();
            // Slots are read in index order, so after a wrap the output is not chronological.
            // Slots with a null exception are left out together with their message.
            for (int i = 0; i < this.maxNumExceptions; i++)
            {
                if (this.exceptions[i] != null)
                {
                    sb.Append(this.logMsg[i]);
                    sb.Append(" ");
                    sb.Append(this.exceptions[i].ToString());
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }

        private string getMsgLastException()
        {
            try
            {
                if (!this.hasExceptions)
                {
                    return string.Empty;
                }
                // Steps back one from the write slot; from 0 it wraps to the last slot, e.g. slot
                // 9 with capacity 10.
                int lastError = this.curException - 1;
                if (lastError < 0)
                {
                    lastError = this.maxNumExceptions - 1;
                }
                if (this.exceptions[lastError] != null)
                {
                    return this.exceptions[lastError].Message;
                }
                return string.Empty;
            }
            catch (Exception)
            {
                // not relevant
            }
            return string.Empty;
        }

        public bool getErrorScenario(out string message, out string resolution)
        {
            if (!hasExceptions)
            {
                message = string.Empty;
                resolution = string.Empty;
                return false;
            }

            // An IOException anywhere in the ring takes precedence over the newest error and gets
            // the "res_outofdiskspace" resource text as resolution.
            if (hasSystemIoException(out message))
            {
                resolution = ContentAccess.getString("res_outofdiskspace");
                return true;
            }

            // Empty if the newest entry has no exception, yet the method still returns true.
            message = getMsgLastException();
            resolution = string.Empty;
            return true;
        }
    }
}
