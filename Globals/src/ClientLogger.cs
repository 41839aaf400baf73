/*
 * Writes error, warning and info lines to the configured log file and keeps recent errors for
 * later reporting. Each logging call first runs checkWriter, which lazily opens the file in append
 * mode and creates an ExceptionCollector. errMsg also adds the error to that collector and keeps
 * the last two error texts. getErrorScenario and transmitErrorMsg read the collector, so both
 * report nothing until some logging call has created it. Write and send failures are swallowed, so
 * logging does not throw into the caller.
 */
using System;
using System.IO;
using System.Reflection;

namespace Synopsis.Globals
{
    /// <summary>
    /// logs to hd if the config says so
    /// </summary>
    public class ClientLogger : ILogging
    {
        /// <summary>
        /// Capacity of the collector's ring of recent errors: the eleventh error overwrites the
        /// oldest slot.
        /// </summary>
        private const int numErrMsgTrack = 10;

        /// <summary>
        /// Holds the error text before the latest one; errMsg shifts lastErrMsgThis into here
        /// before storing new text.
        /// </summary>
        string lastErrMsgPrev;
        string lastErrMsgThis;
        /// <summary>
        /// Opened on first use. It stays null if opening failed, and then every write below is
        /// skipped.
        /// </summary>
        StreamWriter writer;
        ExceptionCollector exCollector;

        public ClientLogger()
        {
        }
        
        /// <summary>
        /// Before any error both fields are null and concatenate as empty strings, so the result is
        /// just "\n".
        /// </summary>
        public string getLastErrorMsgs()
        {
            return lastErrMsgPrev + "\n" + lastErrMsgThis;
        }

        /// <summary>
        /// Runs on every log call, so a writer that failed to open is tried again next time. A
        /// collector created before such a failure is kept.
        /// </summary>
        private void checkWriter()
        {
            try
            {
                if (exCollector == null)
                {
                    exCollector = new ExceptionCollector(numErrMsgTrack);
                }
                if (writer == null)
                {
                    writer = new StreamWriter(ConfigMgr.logFile(), true);
                }
            }
            catch (Exception)
            {
                // irrelevant
            }
        }

        /// <summary>
        /// Returns false with empty strings while no logging call has created the collector.
        /// </summary>
        public bool getErrorScenario(out string msg, out string resolution)
        {
            if (exCollector != null)
            {
                return exCollector.getErrorScenario(out msg, out resolution);
            }
            msg = string.Empty;
            resolution = string.Empty;
            return false;
        }
        
        /// <summary>
        /// logs an error
        /// </summary>
        /// <param name="text"></param>
        /// <param name="ex"></param>
        public void errMsg(String text, Exception ex)
        {
            // Runs first so the collector exists before the error is added to it below.
            checkWriter();

            lastErrMsgPrev = lastErrMsgThis;
            lastErrMsgThis = text;
            if(ex != null)
            {
                lastErrMsgThis += " " + ex.ToString();
            }

            try
            {
                if (exCollector != null)
                {
                    // Called even when ex is null; the collector keeps the message in a slot with
                    // a null exception, and the full report later skips that slot.
                    exCollector.addException(ex, text);
                }

                if(writer != null)
                {
                    writer.WriteLine("ERR:" + text);
                }
                if (ex != null)
                {
                    if (writer != null)
                    {
                        writer.WriteLine(ex.ToString());
                    }
                }
                if (writer != null)
                {
                    // Flushed after every message, so each entry reaches the file without the
                    // writer ever being closed.
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                // not relevant
            }
        }

        /// <summary>
        /// logs a warning
        /// </summary>
        /// <param name="text"></param>
        /// <param name="ex"></param>
        public void warnMsg(String text, Exception ex)
        {
            checkWriter();

            try
            {
                if (writer != null)
                {
                    writer.WriteLine("WARN:" + text);
                }
                if (ex != null)
                {
                    if (writer != null)
                    {
                        writer.WriteLine(ex.ToString());
                    }
                }
                if (writer != null)
                {
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                // not relevant
            }

        }

        /// <summary>
        /// logs an information
        /// </summary>
        /// <param name="text">message</param>
        /// <param name="ex">the exception, if any</param>
        public void infoMsg(String text, Exception ex)
        {
            checkWriter();

            try
            {
                if (writer != null)
                {
                    writer.WriteLine("INFO:" + text);
                }
                if (ex != null)
                {
                    if (writer != null)
                    {
                        writer.WriteLine(ex.ToString());
                    }
                }
                if (writer != null)
                {
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                // not relevant
            }
        }

        /// <summary>
        /// if the user configured it, transmit the errors in this lib
        /// </summary>
        public void transmitErrorMsg()
        {
            try
            {
                if (ConfigMgr.allowTransmitError())
                {
                    //if no new exception available, we dont need to send either
                    //
                    if (exCollector == null || !exCollector.hasErrExceptions())
                    {
                        return;
                    }

                    if (InetUtils.isConnectedToInternet())
                    {
                        //get the full exception info of these errors
                        //
                        string msg = exCollector.getFullExceptionInfo();
                        // Empty when every buffered error was logged without an exception object.
                        if (msg == string.Empty)
                        {
                            return;
                        }

                        //use reflection to not include the srvproxy files in the test version
                        Assembly ass = Assembly.LoadWithPartialName("AppMgmtUtils");
                        // If the assembly or the type is not found, a null is returned and the
                        // next call fails on it; the catch below logs that as a warning.
                        object errSender = ass.CreateInstance("Synopsis.Globals.ErrSender");
                        System.Reflection.MethodInfo mi = errSender.GetType().GetMethod("SendData");
                        // SendData receives the report text and the user's e-mail in that order,
                        // and must return a bool for the cast below.
                        object[] parms = new object[] { msg, ConfigMgr.getUserEmail() };

                        bool transmitSuccess = (bool)mi.Invoke(errSender, parms);
                        Logging.infoMsg("tried to send log:" + transmitSuccess.ToString(), null);
                    }
                    else
                    {
                        Logging.warnMsg("could not send because not connected to internet", null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.warnMsg("could not send report", ex);
            }
        }
    }
}
