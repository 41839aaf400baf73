/*
 * Every static method forwards to the instance get() returns, so a logger given to setLogger
 * serves all later calls in place of the lazily made ClientLogger; the one-argument overloads pass
 * a null exception.
 */
using System;

namespace Synopsis.Globals
{
   /// <summary>
   /// Static facade over the one logger of the process. Until ConfigMgr.init sets one, a
   /// ClientLogger is created on first use. No call throws.
   /// </summary>
   public class Logging
   {
      private static ILogging logger;

      private static ILogging get()
      {
         // Also reached after setLogger(null), so the next call makes a fresh ClientLogger.
         if (logger==null)
            logger=new ClientLogger();
         return logger;
      }

      public static void setLogger(ILogging newLogger)
      {
         logger=newLogger;
      }

      public static void errMsg(string text)
      {
         errMsg(text,null);
      }
      public static void errMsg(string text,Exception ex)
      {
         try { get().errMsg(text,ex); }
         catch (Exception) {}
      }
      public static void warnMsg(string text)
      {
         warnMsg(text,null);
      }
      public static void warnMsg(string text,Exception ex)
      {
         try { get().warnMsg(text,ex); }
         catch (Exception) {}
      }
      public static void infoMsg(string text)
      {
         infoMsg(text,null);
      }
      public static void infoMsg(string text,Exception ex)
      {
         try { get().infoMsg(text,ex); }
         catch (Exception) {}
      }
      public static string getLastErrorMsgs()
      {
         try { return get().getLastErrorMsgs(); }
         catch (Exception) { return string.Empty; }
      }
      public static bool getErrorScenario(out string msg,out string resolution)
      {
         // Both outs are set before the try because C# needs them assigned on the catch path too;
         // a throwing logger thus leaves them empty and the result false.
         msg=string.Empty;
         resolution=string.Empty;
         try { return get().getErrorScenario(out msg,out resolution); }
         catch (Exception) { return false; }
      }
      public static void transmitErrorMsg()
      {
         try { get().transmitErrorMsg(); }
         catch (Exception) {}
      }
   }
}
