using System;
using Synopsis.Globals;

/*
 * Description: Performs the Document to text conversion for binary word processing documents,
 * and wraps the basic HTML converter.
 */


namespace Synopsis.IndexerCore
{
    public class ConverterDoc
    {
        public ConverterDoc()
        {
        }

        private bool isValidTextPage(byte[] doc, int length, int pos)
        {
            // A page needs 6 readable bytes, and bytes 0, 2 and 4 must be non-zero.
            if (pos + 5 >= length)
            {
                return false;
            }
            else if ((doc[pos] == 0) || (doc[pos + 2] == 0) || (doc[pos + 4] == 0))
            {
                return false;
            }
            return true;
        }

        private bool isUnicodeUtf16(byte[] doc, int startPos, int endPos)
        {
            // check the first 200 bytes of this page to see whether 
            // unicode utf16, be = 0 , le = 1
            int checkLength = Math.Min(endPos, (startPos + 200)); 
            int numUni = 0;
            int numBinary = 0;
            // Only the odd (high) bytes of the first 200 bytes are sampled; if at least half are 8
            // or less the page is taken as 2-byte text.
            for (int i = startPos + 1; i < checkLength; i += 2)
            {
                numUni++;
                if (doc[i] <= 8)
                {
                    numBinary++;
                }
            }
            if (numUni == 0)
            {
                return false;
            }
            return ((numBinary * 2) >= numUni);
        }


		/// <summary>
        /// Converts a binary word processing document into UTF-8 text, written out into text.
        /// Reading starts at byte 1024, as the first characters are often garbage.
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="length"></param>
		/// <param name="text"></param>
		/// <returns>Number of bytes written out into the arg[2]</returns>
        public int process(byte[] doc, int length, byte[] text)
        {

            // find first valid unicode page
            bool found = false;
            // The scan starts at byte 1024 and steps 256 bytes at a time looking for a text page;
            // none found returns 0.
            int pos = 1024;
            while ((pos < length) && (!found))
            {
                if (isValidTextPage(doc, length, pos))
                {
                    found = true;
                }
                else
                {
                    pos += 256;
                }
            }

            if (!found)
            {
                return 0;
            }

            // pos is the current position in doc to be read
            // bpos is the current position in text to be written to

            bool no_more = false;
            int bpos = 0;
            while ((pos < length) && (!no_more))
            {
                // read in a new page
                int pageEnd = 0;
                bool garbagePage = getPageEndIs00(doc, pos, length, ref pageEnd); // a page such as an image page typically ends after 256 bytes with 00
                if (isUnicodeUtf16(doc, pos, pageEnd)) // for this page, we believe unicode LE or BE	
                {
                    while (pos < pageEnd && (!no_more))
                    {
                        int cur = doc[pos] + doc[pos + 1] * 256;

                        // Codes 7 and 9 are turned into carriage returns before filtering.
                        if (cur == 7 || cur == 9) { cur = 13; } //tab ascii 7, endpage 9
                        switch (cur)
                        {
                            case 10: // nl	newlines	
                            case 13: // cr	carriage returns		
                                bpos += TextUtils.writeUtf8Char(text, bpos, cur);
                                // The loop stops with 4 bytes spare, since one UTF-8 char can take
                                // up to 4 bytes.
                                if (bpos + 4 >= text.Length) { no_more = true; }
                                break;

                            default:
                                {
                                    // remove unindexable characters
                                    if (cur < 32) { } else
                                    {
                                        bpos += TextUtils.writeUtf8Char(text, bpos, cur);
                                        if (bpos + 4 >= text.Length) { no_more = true; }
                                    }
                                }
                                break;

                        } // end switch
                        pos += 2; // this is always 2 bytes
                    } // end while pos < pageEnd
                }
                else //old unicode - single byte
                {
                    while (pos < pageEnd && pos < length && (!no_more))
                    {
                        int cur = doc[pos];

                        if (cur == 7 || cur == 9) { cur = 13; }	//tab ascii 7, endpage 9

                        switch (cur)
                        {

                            case 10: // nl	newlines	
                            case 13: // cr	carriage returns			
                                bpos += TextUtils.writeUtf8Char(text, bpos, cur);
                                break;

                            default: //default case - include all alphanumerics, and spaces for the other chars
                                // Controls and 127-159 become spaces; 160 and above are kept.
                                if (((cur < 32) || (cur >= 127)) && (cur < 160))
                                {
                                    bpos += TextUtils.writeUtf8Char(text, bpos, 32);
                                }
                                else
                                {
                                    bpos += TextUtils.writeUtf8Char(text, bpos, cur);
                                }
                                break;
                        } // end switch
                        if (bpos + 4 >= text.Length) { no_more = true; }

                        pos++;
                    } // end while pos < pageEnd
                } // end if unicode le
                if (!no_more)
                {
                    no_more = true;
                    if (pos < length)
                    {
                        if (garbagePage)
                        {
                            // After a page that ended on a 00 pair, the position is rounded up to
                            // the next 256-byte boundary; for example 700 becomes 768.
                            pos = ((pos / 256) + 1) * 256; // skip to the start of the next page
                        }
                        if (pos < length)
                        {
                            if (isValidTextPage(doc, length, pos))
                            {
                                no_more = false;
                            }
                        }
                    }
                }
            } // end while pos < length
            return bpos;
        }

        private bool getPageEndIs00(byte[] doc, int start, int length, ref int endPos)
        {
            // Get the end position in endPos, starting at start
            // Return if endPos ends with 00
            int cur = start;

            while (cur < (length - 2))
            {
                if ((doc[cur] == 0) && (doc[cur + 1] == 0))
                {
                    // found double page end at cur and cur+1
                    endPos = cur + 1;
                    return true;
                }
                cur++;
                // A page ends at the first 00 pair or after 256 bytes, whichever comes first.
                if (cur == start + 256)
                { // no page end - 256 bytes found 
                    endPos = cur;
                    return false;
                }
            }
            //means we ran out of room/at end of file
            endPos = length - 1;
            return false;
        }
    }



    /// <summary>
    /// Converts HTML into text, using the basic HTML converter.
    /// </summary>
    public class ConverterHtml
    {
        private ConverterHtmlBasic myConv;

        public ConverterHtml()
        {
            myConv = new ConverterHtmlBasic();
        }

        public int process(Byte[] content, int len, Byte[] dest)
        {
            return myConv.process(content, len, dest);
        }

        public bool getTitle(Byte[] content, out String title)
        {
            return myConv.getTitle(content, out title);
        }
    }

}
