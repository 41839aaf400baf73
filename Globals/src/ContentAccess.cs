using System;
using System.Reflection;
using System.Resources;

namespace Synopsis.Globals
{
   /// <summary>
   /// UI texts from the embedded resource Globals.LanguageResources.MyResources.
   /// </summary>
   public static class ContentAccess
   {
      private static ResourceManager resources;

      /// <summary>
      /// Never throws, as it is also called on error paths: an unknown key or a missing resource
      /// returns the key itself and logs a warning.
      /// </summary>
      public static string getString(string key)
      {
         try
         {
            if (resources==null)
               resources=new ResourceManager("Globals.LanguageResources.MyResources",Assembly.GetExecutingAssembly());
            string text=resources.GetString(key);
            if (text!=null)
               return text;
            Logging.warnMsg("no text for key "+key);
         }
         catch (Exception e)
         {
            Logging.warnMsg("could not read text for key "+key,e);
         }
         return key;
      }
   }
}
