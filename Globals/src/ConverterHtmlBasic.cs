/*
 * Turns a byte buffer of HTML into UTF-8 plain text in a caller-supplied array. It drops tags and
 * the bodies of script, style and pre elements, decodes entities, and puts a space where most tags
 * stood. process drives a byte loop that decodes one character at a time with the current
 * encoding. That encoding starts as ASCII, switches to UTF-8 on a byte-order mark or a
 * charset=utf-8 declaration inside a tag, and is kept in the instance for later calls. While
 * scanning, rememberTitleTag records the byte range of the first title element, which getTitle
 * later decodes from the same buffer, so getTitle needs a prior process call on that content.
 */
using System;
using System.Text;

namespace Synopsis.Globals
{ 
    /// <summary>
    /// Converts html to pure text with white spaces.
    /// This one takes care of fragmented utf-8 characters, which the old one doesn't.
    /// Replaces ConverterHtml.cs
    /// </summary>
    public class ConverterHtmlBasic
    {
        /// <summary>
        /// The scanner tests each decoded character against these markers; charsetStart is the
        /// character at which a charset declaration inside a tag is looked for.
        /// </summary>
        private const char tagStart  = '<';
        private const char tagEnd    = '>';
        private const char specialCharStart = '&';
        private const char charsetStart = 'c';

        /// <summary>
        /// Byte offsets of the first title text in the processed buffer: the start is just past
        /// '&lt;title&gt;' and the end is the '&lt;' of '&lt;/title&gt;'. Int32.MinValue means not
        /// found. Each is set once and never reset by this class, so a reused instance keeps the
        /// first title it saw.
        /// </summary>
        private int titleStart = Int32.MinValue;
        private int titleEnd = Int32.MinValue;

        /// <summary>
        /// Encoding used to decode the input, ASCII until a byte-order mark or charset declaration
        /// says otherwise. It is compared by reference against Encoding.UTF8 and Encoding.ASCII,
        /// and it carries over from one process call to the next.
        /// </summary>
        private Encoding thisEnc = Encoding.ASCII;

        public ConverterHtmlBasic()
        {
        }

        /// <summary>
        /// This method does several things: 
        /// (1) converts the html to pure text, though white space is added in the proper places
        /// (2) writes the characters in utf8 in the dest array
        /// (3) correctly handles unfinished utf-8 sequences
        /// (4) it uses is the best known encoding the html so far
        /// </summary>
        /// <param name="content"></param>
        /// <param name="len"></param>
        /// <param name="dest"></param>
        /// <returns></returns>
        public int process(byte[] content, int len, byte[] dest, bool encodingKnown, Encoding enc)
        {
            // Inputs under four bytes give no text; the check also keeps the three-byte mark test
            // below inside the array.
            if (len < 4)
            {
                return 0;
            }

            int curPos = 0;
            // curPos walks the input bytes and destPos counts the UTF-8 bytes written to dest;
            // destPos is also what the method returns.
            int destPos = 0;

            // Any exception, such as dest being too small for the output, is logged and makes the
            // method return 0, so the caller must size dest for the worst case.
            try
            {
                bool encFound;

                // A caller-supplied encoding wins and turns charset detection off. Otherwise only
                // a UTF-8 byte-order mark at offset 0 fixes the encoding, and the mark is skipped
                // so it is not written to dest.
                if (encodingKnown)
                {
                    encFound = true;
                    thisEnc = enc;
                }
                else
                {
                    // handle the special case we got a utf8 unicode file
                    if (content[curPos] == 0xef && content[curPos + 1] == 0xbb && content[curPos + 2] == 0xbf)
                    {
                        thisEnc = Encoding.UTF8;
                        encFound = true;
                        curPos += 3;
                    }
                    else
                    {
                        // Without a mark the current thisEnc is kept: ASCII for a new instance, or
                        // whatever an earlier call found. A later charset declaration can still
                        // change it.
                        encFound = false;
                    }
                }

                // inTag is true from a '<' up to the next '>' and suppresses output; ch holds the
                // last decoded character.
                bool inTag = false;
                char ch = ' ';

                while (curPos < len)
                {
                    // lastPos keeps the first byte of this character so the entity and charset
                    // checks can read the raw bytes from there.
                    int lastPos = curPos;

                    // Each branch moves curPos past one character, and the UTF-8 reader may use
                    // several bytes for one ch. Any encoding object other than these two exact
                    // instances takes the last branch, which turns every byte outside a tag into
                    // one space.
                    if (thisEnc == Encoding.UTF8)
                    {
                        TextUtils.getNextUtf8Char(content, ref curPos, len, ref ch);
                    }
                    else if (thisEnc == Encoding.ASCII)
                    {
                        TextUtils.getNextAsciiChar(content, ref curPos, len, ref ch);
                    }
                    else
                    {
                        // skip utf-8 in default
                        curPos++;
                        ch = ' ';
                    }

                    // Inside a tag nothing is written; the only work is finding '>' and spotting a
                    // charset declaration.
                    if (inTag)
                    {
                        if (ch == tagEnd)
                        {
                            inTag = false;
                            continue;
                        }
                        else if(ch != tagStart && ch==charsetStart)
                        {
                            // still need to look for characters in  <META HTTP-EQUIV="CONTENT-TYPE" CONTENT="TEXT/HTML; CHARSET=iso-8859-1">
                            if (!encFound && isCharSetTag(content, len, lastPos, ref thisEnc))
                            {
                                // isCharSetTag has set thisEnc to UTF-8 through its ref argument,
                                // so the loop decodes as UTF-8 from here on, while bytes already
                                // read stay as they were decoded. A declaration of
                                // charset=iso-8859-1 returns false and changes nothing.
                                encFound = true;
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // A '<' opens a tag, and curPos now points at the first byte of the tag
                        // name, which is where the title and skip helpers look.
                        if (ch == tagStart)
                        {
                            inTag = true;

                            // Runs before the skips because they move curPos; it checks for
                            // 'title' and '/title' right after the '<' and records their offsets.
                            rememberTitleTag(content, len, curPos);

                            // When the tag name matches, each skip moves curPos to the '/' of the
                            // matching closing tag, and because inTag stays true the rest of that
                            // closing tag is consumed up to '>'. Without a closing tag, the scan
                            // stops a few bytes before len.
                            skipScript(content, len, ref curPos);
                            skipStyle(content, len, ref curPos);
                            skipPre(content, len, ref curPos);

                            // Tags named u or b, opening or closing, add no space, so a word split
                            // by them stays whole: 'I<b>bm</b>' gives 'Ibm'. After a skipped
                            // element curPos sits on '/' of the closing tag, which never matches
                            // here, so a space is written.
                            if (!isNonbreakingTag(content, len, curPos))
                            {
                                // add a space for separation
                                destPos += TextUtils.writeUtf8Char(dest, destPos, (byte)' ');
                            }                          
                        }
                        else if (ch == specialCharStart)
                        {
                            // Rewind to the '&' so the entity decoder sees the whole sequence,
                            // e.g. "&amp;" as five bytes.
                            curPos = lastPos;
                            // Decodes the entity that starts at '&', returning the character in ch
                            // and leaving curPos after the entity.
                            TextUtils.getNextHtmlSpecialChar(content, ref curPos, len, ref ch);

                            destPos += TextUtils.writeUtf8Char(dest, destPos, ch);
                        }
                        else
                        {
                            // add the character
                            destPos += TextUtils.writeUtf8Char(dest, destPos, ch);
                        }
                    }
                }

                // destPos is passed by ref, and its value after this post-processing is the length
                // returned to the caller.
                StringUtils.removeSpacesAndLineBreaks(dest, ref destPos);
                return destPos;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not convert html", e);
                return 0;
            }
        }

        /// <summary>
        /// Handle the case the encoding is not known yet
        /// </summary>
        /// <param name="content"></param>
        /// <param name="len"></param>
        /// <param name="dest"></param>
        /// <returns></returns>
        public int process(byte[] content, int len, byte[] dest)
        {
            // Same as the full overload with detection on: a byte-order mark or charset
            // declaration decides, and otherwise the encoding left by earlier calls is used.
            return process(content, len, dest, false, null);
        }

        //-------------------
        //--HELPER METHODS

        public bool getTitle(byte[] content, out string title)
        {
            try
            {
                // Text comes back only when a full title range was recorded, with 0 <= start < end
                // < content.Length. An empty '<title></title>' at offset 0 gives start 7 and end
                // 7, so the method returns false.
                if (titleStart >= 0 && titleEnd >= 0 && titleStart < titleEnd && titleEnd < content.Length)
                {
                    // The title bytes are decoded with the instance's current encoding. content
                    // should be the buffer process scanned, because the offsets point into it.
                    if (thisEnc == Encoding.ASCII)
                    {
                        title = new System.Text.ASCIIEncoding().GetString(content, titleStart, titleEnd - titleStart);
                        return true;
                    }    
                    else if (thisEnc == Encoding.UTF8)
                    {
                        title = new System.Text.UTF8Encoding().GetString(content, titleStart, titleEnd - titleStart);
                        return true;
                    }
                    else
                    {
                        title = String.Empty;
                        Logging.errMsg("Encountered invalid encoding", null);
                        return false;
                    }
                }
                else
                {
                    title = string.Empty;
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get title", e);
                title = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Called with curPos just after a '&lt;', and needs nine bytes from there. For
        /// '&lt;title&gt;Hi&lt;/title&gt;' at offset 0, the first '&lt;' gives curPos 1 and
        /// titleStart 7. The second '&lt;' gives curPos 10 and titleEnd 9, so the title spans bytes
        /// 7..8, 'Hi'.
        /// </summary>
        private void rememberTitleTag(byte[] text, int len, int curPos)
        {
            if (curPos + 8 >= len)
            {
                return;
            }

            if (titleStart < 0 && isTitleStart(text, curPos))
            {
                // Adding 6 steps over 'title>' of a bare '<title>' tag to the first text byte.
                titleStart = curPos + 6;
                return;
            }

            if (titleEnd < 0 && isTitleEnd(text, curPos))
            {
                // curPos - 1 is the '<' of the closing tag, so titleEnd is exclusive.
                titleEnd = curPos - 1;
                return;
            }
        }

        /// <summary>
        /// Entered with curPos after '&lt;'. Four bytes are needed for the name check, and the scan
        /// stops at len - 4 so the reads at curPos..curPos+3 in isPreEnd stay in range. It halts on
        /// the '/' of '/pre', compared without regard to case.
        /// </summary>
        private void skipPre(byte[] text, int len, ref int curPos)
        {
            int remaining = len - curPos;

            if (remaining >= 4)
            {
                if (isPreStart(text, curPos))
                {
                    curPos++; // skip the opening bracket

                    while (curPos < len - 4 && !isPreEnd(text, curPos))
                    {
                        curPos++;
                    }
                }
            }
        }

        // skip over the authoring tool specific code
        private void skipScript(byte[] text, int len, ref int curPos)
        {
            // Ten bytes are required because isScriptStart may read nine bytes for the '!--script'
            // form. The bound len - 10 keeps the reads in isScriptEnd, up to curPos + 9, inside
            // the buffer. The scan halts on the '/' of '</script'.
            int remaining = len - curPos;

            if (remaining >= 10)
            {
                if (isScriptStart(text, curPos))
                {
                    curPos++; // skip the opening bracket

                    while (curPos < len - 10 && !isScriptEnd(text, curPos))
                    {
                        curPos++;
                    }           
                }
            }
        }

        /// <summary>
        /// Same pattern with a five-byte bound: isStyleEnd reads curPos..curPos+5, and the loop
        /// keeps curPos below len - 5.
        /// </summary>
        private void skipStyle(byte[] text, int len, ref int curPos)
        {
            int remaining = len - curPos;

            if (remaining >= 5)
            {
                if (isStyleStart(text, curPos))
                {
                    curPos++; // skip the opening bracket

                    while (curPos < len - 5 && !isStyleEnd(text, curPos))
                    {
                        curPos++;
                    }
                }
            }
        }

        /// <summary>
        /// Matches 'pre' at pos without regard to case or to what follows, so any tag name
        /// beginning with those letters counts; callers keep pos + 2 in range.
        /// </summary>
        private bool isPreStart(byte[] content, int pos)
        {
            if (content[pos] == 'P' || content[pos] == 'p')
            {
                if (content[pos + 1] == 'R' || content[pos + 1] == 'r')
                {
                    if (content[pos + 2] == 'E' || content[pos + 2] == 'e')
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the prefix 'style' at pos without regard to case, reading pos..pos+4.
        /// </summary>
        private bool isStyleStart(byte[] content, int pos)
        {
            if (content[pos] == 'S' || content[pos] == 's')
            {
                if (content[pos + 1] == 'T' || content[pos + 1] == 't')
                {
                    if (content[pos + 2] == 'Y' || content[pos + 2] == 'y')
                    {
                        if (content[pos + 3] == 'L' || content[pos + 3] == 'l')
                        {
                            if (content[pos + 4] == 'E' || content[pos + 4] == 'e')
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches 'script' or '!--script' without regard to case, so a script name placed right
        /// after a comment opener is skipped too. The second form reads up to pos + 8.
        /// </summary>
        private bool isScriptStart(byte[] content, int pos)
        {
            if (content[pos] == 'S' || content[pos] == 's')
            {
                if (content[pos + 1] == 'C' || content[pos + 1] == 'c')
                {
                    if (content[pos + 2] == 'R' || content[pos + 2] == 'r')
                    {
                        if (content[pos + 3] == 'I' || content[pos + 3] == 'i')
                        {
                            if (content[pos + 4] == 'P' || content[pos + 4] == 'p')
                            {
                                if (content[pos + 5] == 'T' || content[pos + 5] == 't')
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            if (content[pos] == '!' && content[pos + 1] == '-' && content[pos + 2] == '-')
            {
                if (content[pos + 3] == 'S' || content[pos + 3] == 's')
                {
                    if (content[pos + 4] == 'C' || content[pos + 4] == 'c')
                    {
                        if (content[pos + 5] == 'R' || content[pos + 5] == 'r')
                        {
                            if (content[pos + 6] == 'I' || content[pos + 6] == 'i')
                            {
                                if (content[pos + 7] == 'P' || content[pos + 7] == 'p')
                                {
                                    if (content[pos + 8] == 'T' || content[pos + 8] == 't')
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the prefix 'title' at pos without regard to case, reading pos..pos+4.
        /// </summary>
        private bool isTitleStart(byte[] content, int pos)
        {
            if (content[pos] == 'T' || content[pos] == 't')
            {
                if (content[pos + 1] == 'I' || content[pos + 1] == 'i')
                {
                    if (content[pos + 2] == 'T' || content[pos + 2] == 't')
                    {
                        if (content[pos + 3] == 'L' || content[pos + 3] == 'l')
                        {
                            if (content[pos + 4] == 'E' || content[pos + 4] == 'e')
                            {
                                return true;
                            }
                        }
                    }
                }
            }
         
            return false;
        }

        /// <summary>
        /// At pos 0 there is no byte before, so only the '/script' part is checked; elsewhere the
        /// preceding byte must be '&lt;'.
        /// </summary>
        private bool isScriptEnd(byte[] content, int pos)
        {
            if (pos > 0)
            {
                return content[pos - 1] == tagStart && content[pos] == '/' && isScriptStart(content, pos + 1);
            }
            else
            {
                return content[pos] == '/' && isScriptStart(content, pos + 1);
            }
        }

        /// <summary>
        /// Checks only '/style' from pos; unlike isScriptEnd it does not require a '&lt;' before
        /// the '/'.
        /// </summary>
        private bool isStyleEnd(byte[] content, int pos)
        {
            return content[pos] == '/' && isStyleStart(content, pos + 1);
        }

        private bool isPreEnd(byte[] content, int pos)
        {
            return content[pos] == '/' && isPreStart(content, pos + 1);
        }

        /// <summary>
        /// rememberTitleTag calls this with pos just after '&lt;', so it matches a '&lt;/title'
        /// tag.
        /// </summary>
        private bool isTitleEnd(byte[] content, int pos)
        {
            return content[pos] == '/' && isTitleStart(content, pos + 1);
        }

        /// <summary>
        /// curpos is just after '&lt;'. The closing forms '/u&gt;' and '/b&gt;' need more than
        /// three remaining bytes, and the opening forms 'u&gt;' and 'b&gt;' more than two. Matching
        /// ignores case, and any other tag returns false.
        /// </summary>
        private bool isNonbreakingTag(byte[] text, int len, int curpos)
        {
            // e.g. Unix, Ibm
            if (len - curpos > 3)
            {
                if (text[curpos] == '/')
                {
                    if (text[curpos + 1] == 'U' || text[curpos + 1] == 'u')
                    {
                        if (text[curpos + 2] == '>')
                        {
                            return true;
                        }
                    }
                }
                
                // e.g. I-Bm
                if (text[curpos] == '/')
                {
                    if (text[curpos + 1] == 'B' || text[curpos + 1] == 'b')
                    {
                        if (text[curpos + 2] == '>')
                        {
                            return true;
                        }
                    }
                }
            }

            // e.g. uNix, iBm
            if (len - curpos > 2)
            {
                if (text[curpos] == 'U' || text[curpos] == 'u')
                {
                    if (text[curpos + 1] == '>')
                    {
                        return true;
                    }
                }
                
                if (text[curpos] == 'B' || text[curpos] == 'b')
                {
                    if (text[curpos + 1] == '>')
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches 'charset=utf-8' at curpos without regard to case, as in 'text/html;
        /// charset=UTF-8'. On a match enc becomes Encoding.UTF8 and true is returned. Any other
        /// value, or too few bytes, returns false and leaves enc untouched. The name needs curpos +
        /// 9 &lt; len and the value curpos + 14 &lt; len, though reads stop at curpos + 12.
        /// </summary>
        public static bool isCharSetTag(byte[] text, int len, int curpos, ref Encoding enc)
        {
            if (curpos + 9 < len)
            {
                if (text[curpos] == 'C' || text[curpos] == 'c')
                {
                    if (text[curpos + 1] == 'H' || text[curpos + 1] == 'h')
                    {
                        if (text[curpos + 2] == 'A' || text[curpos + 2] == 'a')
                        {
                            if (text[curpos + 3] == 'R' || text[curpos + 3] == 'r')
                            {
                                if (text[curpos + 4] == 'S' || text[curpos + 4] == 's')
                                {
                                    if (text[curpos + 5] == 'E' || text[curpos + 5] == 'e')
                                    {
                                        if (text[curpos + 6] == 'T' || text[curpos + 6] == 't')
                                        {
                                            if (text[curpos + 7] == '=' && curpos + 14 < len)
                                            {
                                                if (text[curpos + 8] == 'U' || text[curpos + 8] == 'u')
                                                {
                                                    if (text[curpos + 9] == 'T' || text[curpos + 9] == 't')
                                                    {
                                                        if (text[curpos + 10] == 'F' || text[curpos + 10] == 'f')
                                                        {
                                                            if (text[curpos + 11] == '-' && text[curpos + 12] == '8')
                                                            {
                                                                enc = Encoding.UTF8;
                                                                return true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
