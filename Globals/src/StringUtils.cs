/*
 * Offers static helpers for paths and URIs, hex conversion, search-term highlighting, date labels
 * and packing UTF-8 text into byte buffers. versionPath gives the a_/b_ file pairs that MemoryHash
 * reads and writes.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Resources;
using System.Reflection;

namespace Synopsis.Globals
{
   public class StringUtils
   {
      public static void _testMsg()
      {
         Thread.CurrentThread.CurrentCulture=new CultureInfo("DE-AT");
         Thread.CurrentThread.CurrentUICulture=new CultureInfo("DE-AT");
         ResourceManager tmp=new ResourceManager("Globals.LanguageResources.MyResources",Assembly.GetExecutingAssembly());
      }

      public const byte filenameEndChar=13;

      public StringUtils()
      {
      }
      /// <summary>
      /// null and empty input are returned unchanged; otherwise "  x " becomes "(x)".
      /// </summary>
      public static string addBrackets(string text)
      {
         if(text==null || text == String.Empty)
            return text;
         return "(" +text.Trim() + ")";
      }

      /// <summary>
      /// Keeps the directory and prefixes the file name, e.g. dir/idx.bin becomes dir/a_idx.bin or
      /// dir/b_idx.bin.
      /// </summary>
      public static string versionPath(string path,bool isVersionA)
      {
         if(isVersionA)
            return Path.Combine(Path.GetDirectoryName(path),"a_"+Path.GetFileName(path));
         else
            return Path.Combine(Path.GetDirectoryName(path),"b_"+Path.GetFileName(path));
      }

      public static string getAbsolutePath(string basePath, string relativePath)
      {
         // The appended separator makes the Uri treat basePath as a directory, so relativePath
         // resolves inside it rather than replacing its last part.
         Uri baseUri = new Uri(basePath + Path.DirectorySeparatorChar);
         Uri newUri = new Uri(baseUri, relativePath, true);
         return removeDirSeparator(newUri.LocalPath);
      }

      public static ArrayList getAbsolutePaths(string basePath, ArrayList relativePaths)
      {
         ArrayList result = new ArrayList();
         foreach(string aPath in relativePaths)
         {
            result.Add(getAbsolutePath(basePath, aPath));
         }
         return result;
      }

      /// <summary>
      /// Wraps every case-insensitive match of aReplaceText, used as a regex pattern, in the two
      /// tags. The output keeps the space added at each end.
      /// </summary>
      public static string tagText(string aText,string aReplaceText,string beginTag,string endTag,bool onlyWordBegin)
      {
         MatchCollection matches;
         int startpos=0;
         int onewordBegin=0;
         if(onlyWordBegin)
            onewordBegin=1;
         StringBuilder sb=new StringBuilder(aText.Length*2);
         // The padding gives a match at the very start a non-word character for \W to consume;
         // onewordBegin then leaves that character outside the tag. Example: "cat" with "ca" and
         // onlyWordBegin gives " <b>ca</b>t ".
         aText=" "+aText+" ";
         if(onlyWordBegin)
            matches=Regex.Matches(aText,@"\W"+aReplaceText,RegexOptions.IgnoreCase);
         else
            matches=Regex.Matches(aText,aReplaceText,RegexOptions.IgnoreCase);
         foreach(Match aMatch in matches)
         {
            if(aMatch.Index+onewordBegin>startpos)
               sb.Append(aText.Substring(startpos,aMatch.Index-startpos+onewordBegin));
            sb.Append(beginTag);
            sb.Append(aText.Substring(aMatch.Index+onewordBegin,aMatch.Length-onewordBegin));
            sb.Append(endTag);
            startpos=aMatch.Index+aMatch.Length;
         }
         if(startpos<aText.Length)
         {
            sb.Append(aText.Substring(startpos,aText.Length-startpos));
         }
         return sb.ToString();
      }
      public static byte[] convertHexToByte(string hex)
      {
         try
         {
           if(hex==null || hex==String.Empty)
              return null;
           hex=hex.ToLower();
           // An odd length is padded on the left: "abc" becomes "0abc", giving the bytes 0x0A,
           // 0xBC. Characters that are not hex digits count as 0, after logging.
           if((hex.Length & 1) != 0 )
              hex="0"+hex;
            int arrayLen=hex.Length/2;
            byte[] binbuff=new byte[arrayLen];
            for(int i=0;i<arrayLen;i++)
            {
               char c1=hex[i*2];
               char c2=hex[i*2+1];
               binbuff[i]=(byte)(hexCharToInt(c1)*16+hexCharToInt(c2));
            }
            return binbuff;
         }
         catch(System.Exception ex)
         {
            Logging.errMsg("could not convert to hex",ex);
            return null;
         }
      }
      /// <summary>
      /// Produces two lowercase hex digits per byte, so {0x0A, 0xBC} gives "0abc".
      /// </summary>
      public static string convertByteArrToHex(byte[] content)
      {
         StringBuilder sb=new StringBuilder(content.Length*2);
         for(int i=0;i<content.Length;i++)
         {
            sb.Append(convertSingleDigitHex((byte)(content[i]>>4)));
            sb.Append(convertSingleDigitHex((byte)(content[i]&0xf)));
         }
         return sb.ToString();
      }
      private static char convertSingleDigitHex(byte a)
      {
         if(a>=0 && a<=9)
            return (char)(a+'0');
         if(a<=15)
            return (char)(a+'a'-10);
         Logging.errMsg("wrong char singledigit",null);
         return '0';
      }
      private static int hexCharToInt(char a)
      {
         int aInt=a;
         if(aInt>='0' && aInt<='9')
            return a-'0';
         else if(aInt>='a' && aInt<='f')
            return a-'a'+10;
            
         Logging.errMsg("wrong char hextochar",null);
         return 0;
      }
      private static void removeTagChars(byte[] content, int startpos, int len)
      {
         for(int i=startpos;i<startpos+len;i++)
         {
            if(content[i]=='<' || content[i]=='>')
               content[i]=(byte)' ';
         }  
      }
      /// <summary>
      /// Compacts the buffer in place, keeping at most two whitespace bytes in a row, and sets len
      /// to the new length. Example: "a    b" with len 6 becomes "a  b" with len 4. Buffers shorter
      /// than 4 bytes are left as they are.
      /// </summary>
      public static void removeSpacesAndLineBreaks(byte[] content, ref int len)
      {
         if(len<4)
            return;
       
         int j=0;
         int consecutiveWS=0;
         for(int i=0;i<len;i++)
         {
            bool isWS;
            // Bytes above 0x7F belong to multi-byte UTF-8 sequences and are never treated as
            // whitespace.
            if(content[i]<=0x7F)
            {
               char c=(char)content[i];
               isWS=Char.IsWhiteSpace(c);
            }
            else
               isWS=false;

            if(isWS==true)
               consecutiveWS++;
            else
               consecutiveWS=0;
            if(consecutiveWS<3) // only accept max. 2 consecutive spaces or linebreaks
            {
               if(j!=i)
                  content[j]=content[i];
               j++;
            }
         }
         len=j;
      }
      /// <summary>
      /// Encodes at most maxChars characters as UTF-8 at startpos and returns the byte count. Null
      /// or empty text writes nothing and returns 0. '&lt;' and '&gt;' in the written bytes become
      /// spaces.
      /// </summary>
      public static int stringToArray(string text,ref byte[] content,int startpos,int maxChars)
      {
         if(text==null || text==String.Empty)
            return 0;
       
        
         // No BOM is written, and the encoder throws on invalid surrogates instead of
         // substituting.
         UTF8Encoding utf8=new UTF8Encoding(false,true);
         if(text.Length>maxChars)
            text=text.Substring(0, maxChars);
         int len=utf8.GetByteCount(text);
         // Grows the buffer when the text would reach its end. Example: startpos 10, 20 bytes and
         // length 25 give a new buffer of 50 bytes, holding only the first 10 old bytes.
         if(startpos+len>=content.Length)
         {
            int newLen=startpos+len*2;
            Logging.warnMsg("buffer not large enough, have to copy, new len:"+
               newLen,null);
            byte[] tmpbuf=new byte[newLen];
            for(int i=0;i<startpos;i++)
            {
               tmpbuf[i]=content[i];
            }
            content=tmpbuf;
         }
         len=utf8.GetBytes(text,0,text.Length,content,startpos);
         removeTagChars(content,startpos,len);
         return len;
      }
      public static string removeLeadingSlashes(string x)
      {
         if(x==String.Empty || x==null)
            return x;
         int pos=0;
         // Strips every leading separator of either kind: "//host/x" becomes "host/x".
         while(pos<x.Length && (x[pos]==Path.DirectorySeparatorChar || x[pos]==Path.AltDirectorySeparatorChar))
         {
            pos++;
         }
         if(pos>0)
            return x.Substring(pos);
         return x;
      }

      public static Uri getUriFromHost(string host)
      {
         // The trailing separator is removed first, then the leading ones, so "\\server\" gives a
         // file URI with host "server".
         return new UriBuilder("file", removeLeadingSlashes(
            removeDirSeparator(
            host
            ))).Uri;       
      }

      /// <summary>
      /// Removes one trailing primary separator, but keeps a drive root such as "c:\" intact.
      /// </summary>
      public static string removeDirSeparator(string dir)
      {
         if(dir!=null && dir!= String.Empty && dir.Length>0 && dir[dir.Length-1]==Path.DirectorySeparatorChar)
         {
            // don't cut c:\ out of existence
            if(dir.Length>1 && dir[dir.Length-2]==':')
               return dir;
            return dir.Substring(0,dir.Length-1);
         }
         return dir;
      }
      public static string cutStringMiddle(string x, int maxLen)
      {
         if(x==String.Empty || x==null || x.Length<=maxLen)
            return x;
         // Keeps maxLen/2 characters from each end around "...". For maxLen 10, "abcdefghijklmnop"
         // becomes "abcde...lmnop", which is 13 characters.
         return x.Substring(0,maxLen/2)+"..."+x.Substring(x.Length-maxLen/2);
      }

      public static string convertDateToString(DateTime x)
      {
         // Compares only the calendar date against the local clock, so any time on the same day
         // counts as today.
         if(x.Year==DateTime.Now.Year && x.Month==DateTime.Now.Month && x.Day==DateTime.Now.Day)
            return ContentAccess.getString("today");
         DateTime yesterday=DateTime.Now.Subtract(new TimeSpan(1,0,0,0,0));
         if(x.Year==yesterday.Year && x.Month==yesterday.Month && x.Day==yesterday.Day)
            return ContentAccess.getString("yesterday");
         return x.ToShortDateString();
      }
   }
}
