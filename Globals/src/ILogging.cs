using System;

namespace Synopsis.Globals
{
   /// <summary>
   /// What a logger offers: the members ClientLogger and ClientLoggerDeploy share.
   /// </summary>
   public interface ILogging
   {
      string getLastErrorMsgs();
      bool getErrorScenario(out string msg, out string resolution);
      void errMsg(string text, Exception ex);
      void warnMsg(string text, Exception ex);
      void infoMsg(string text, Exception ex);
      void transmitErrorMsg();
   }
}
