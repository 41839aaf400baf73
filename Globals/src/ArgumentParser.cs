using System;
using System.Collections.Specialized;

namespace Synopsis.Globals
{
   /// <summary>
   /// Reads "-key [value]" command lines; keys without the dash, case-insensitive. A key's value
   /// is the next token unless that starts with a dash.
   /// </summary>
   public class ArgumentParser : StringDictionary
   {
      public ArgumentParser(string[] args)
      {
         for (int i=0;i<args.Length;i++)
         {
            if (!args[i].StartsWith("-"))
               continue;
            string key=args[i].TrimStart('-');
            string value=string.Empty;
            if (i+1<args.Length && !args[i+1].StartsWith("-"))
               value=args[++i];
            this[key]=value;
         }
      }
   }
}
