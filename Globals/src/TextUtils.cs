using System;

namespace Synopsis.Globals
{
   /// <summary>
   /// Byte-level helpers for reading and writing UTF-8 text in byte arrays.
   /// </summary>
   public static class TextUtils
   {
      /// <summary>
      /// Decodes the character at pos and moves pos past it. A byte that does not start a valid
      /// sequence, or a sequence cut off at end, gives a space and moves pos by one byte only.
      /// Characters above U+FFFF do not fit a char and give a space too. At pos &gt;= end, c is a
      /// space and pos stays.
      /// </summary>
      public static void getNextUtf8Char(byte[] b, ref int pos, int end, ref char c)
      {
         c=' ';
         if (pos>=end)
            return;
         int first=b[pos];
         if (first<0x80)
         {
            c=(char)first;
            pos++;
            return;
         }
         int len, cp;
         if ((first & 0xE0)==0xC0) { len=2; cp=first & 0x1F; }
         else if ((first & 0xF0)==0xE0) { len=3; cp=first & 0x0F; }
         else if ((first & 0xF8)==0xF0) { len=4; cp=first & 0x07; }
         else { pos++; return; }
         if (pos+len>end)
         {
            pos++;
            return;
         }
         for (int i=1;i<len;i++)
         {
            int next=b[pos+i];
            if ((next & 0xC0)!=0x80)
            {
               pos++;
               return;
            }
            cp=(cp<<6) | (next & 0x3F);
         }
         pos+=len;
         if (cp<=0xFFFF)
            c=(char)cp;
      }

      /// <summary>
      /// Reads one byte as a character; bytes above 127 are not ASCII and give a space.
      /// </summary>
      public static void getNextAsciiChar(byte[] b, ref int pos, int end, ref char c)
      {
         c=' ';
         if (pos>=end)
            return;
         if (b[pos]<0x80)
            c=(char)b[pos];
         pos++;
      }

      /// <summary>
      /// pos is at '&amp;'. Decodes &amp;amp; &amp;lt; &amp;gt; &amp;quot; &amp;nbsp; (as a space) and &amp;#n;
      /// and moves pos past the ';'. Any other name ended by ';' gives a space. Without a ';' in
      /// the next 10 bytes, c is '&amp;' and pos moves past it only.
      /// </summary>
      public static void getNextHtmlSpecialChar(byte[] b, ref int pos, int end, ref char c)
      {
         c='&';
         int semi=pos+1;
         while (semi<end && semi<pos+10 && b[semi]!=';')
            semi++;
         if (semi>=end || b[semi]!=';')
         {
            pos++;
            return;
         }
         string name=System.Text.Encoding.ASCII.GetString(b,pos+1,semi-pos-1);
         pos=semi+1;
         switch (name)
         {
            case "amp": c='&'; return;
            case "lt": c='<'; return;
            case "gt": c='>'; return;
            case "quot": c='"'; return;
         }
         c=' ';
         int code;
         if (name.Length>1 && name[0]=='#' && Int32.TryParse(name.Substring(1),out code) && code>0 && code<=0xFFFF)
            c=(char)code;
      }

      /// <summary>
      /// Writes the code point as UTF-8 at pos and returns the number of bytes written (1 to 4);
      /// an invalid code point writes nothing and returns 0.
      /// </summary>
      public static int writeUtf8Char(byte[] dest, int pos, int codepoint)
      {
         if (codepoint<0)
            return 0;
         if (codepoint<0x80)
         {
            dest[pos]=(byte)codepoint;
            return 1;
         }
         if (codepoint<0x800)
         {
            dest[pos]=(byte)(0xC0 | (codepoint>>6));
            dest[pos+1]=(byte)(0x80 | (codepoint & 0x3F));
            return 2;
         }
         if (codepoint<0x10000)
         {
            dest[pos]=(byte)(0xE0 | (codepoint>>12));
            dest[pos+1]=(byte)(0x80 | ((codepoint>>6) & 0x3F));
            dest[pos+2]=(byte)(0x80 | (codepoint & 0x3F));
            return 3;
         }
         if (codepoint<0x110000)
         {
            dest[pos]=(byte)(0xF0 | (codepoint>>18));
            dest[pos+1]=(byte)(0x80 | ((codepoint>>12) & 0x3F));
            dest[pos+2]=(byte)(0x80 | ((codepoint>>6) & 0x3F));
            dest[pos+3]=(byte)(0x80 | (codepoint & 0x3F));
            return 4;
         }
         return 0;
      }
   }
}
