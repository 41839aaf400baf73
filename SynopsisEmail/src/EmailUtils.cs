/*
 * Packs mail items into one growing byte buffer as length-prefixed records: one length byte, the
 * entry-id bytes, then the eight bytes of the last-modification time's ticks. Both writeMapiRow
 * overloads take the buffer and the write position by ref, append one record and advance the
 * position, so repeated calls build a contiguous stream. The buffer may be swapped for a larger
 * copy partway through. The class also converts a row's value to a plain byte array, reads an
 * item's class by reflection and strips HTML to plain text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using Outlook;
using Redemption;
using Synopsis.Globals;
using System.Web;


namespace Synopsis.Email
{
    public class EmailConsts
    {
        public const int PR_SUBJECT = 0x0037001E;
        public const int PR_ENTRYID = 0x0FFF0102;
        public const int PR_STORE_ENTRYID = 0x00000FFB;
        public const int PR_LAST_MODIFICATION_TIME = 0x30080040;
        /// <summary>
        /// Matched against the second row value when the last-modification time was not returned.
        /// </summary>
        public const int MAPI_E_NOT_FOUND = -2147221233;
    }

    public class EmailUtils
    {
        public static void writeMapiRow(DateTime lastModified, string id, ref byte[] buffer,ref int startPos)
        {
            // Ticks are stored in the machine's byte order, as BitConverter produces them.
            byte[] dateTicks = BitConverter.GetBytes(lastModified.Ticks);


            // Two hex characters make one byte, so an id of 600 characters (300 bytes) exceeds the
            // one-byte length and is skipped, leaving buffer and position unchanged.
            int idLen = id.Length/2;
            if(idLen<=255)
            {
                if (startPos+1 + idLen +8>= buffer.Length) // buffer must be enlarged
                {
                    Logging.infoMsg("Must enlarge buffer for writeMapiRow", null);
                    // Grows by doubling and copies only the existing contents.
                    byte[] newBuffer = new byte[buffer.Length*2];
                    for(int i=0;i<buffer.Length;i++)
                        newBuffer[i]=buffer[i];
                    buffer = newBuffer;
                }
                    
                buffer[startPos] = (byte)idLen;
                startPos += 1;
                for(int i=0;i<idLen;i++)
                {
                    // For example, id "0A1F" writes the bytes 0x0A and 0x1F after a length byte of
                    // 2, and the record takes 1 + 2 + 8 = 11 bytes.
                    buffer[startPos] = (byte)(hexToByte(id[i*2])*16 + hexToByte(id[i*2+1]));
                    startPos += 1;
                }

                for (int i = 0; i < 8; i++)
                {
                    buffer[startPos] = dateTicks[i];
                    startPos += 1;
                }
            }
        }
        
        /// <summary>
        /// Maps an ASCII hex digit of either case to its value, for example 'B' (66) gives 11. Any
        /// other character gives 0.
        /// </summary>
        private static int hexToByte(char c)
        {
            int temp = (int)c;
            if (temp >= 48 && temp <= 57)
                return temp - 48;
            if (temp >= 65 && temp <= 70)
                return temp - 55;
            if (temp >= 97 && temp <= 102)
                return temp - 87;

            return 0;


        }

        /// <summary>
        /// writes the records - expects a Mapi record with 8 bytes for date
        /// </summary>
        /// <param name="inp"></param>
        /// <param name="buffer"></param>
        /// <param name="startPos"></param>
        public static void writeMapiRow(System.Array inp, ref byte[] buffer, ref int startPos)
        {
            // The catch block restores this value, so the next record is written over any partly
            // written one.
            int oldStartPos = startPos; // in case it throws an exception...
            try
            {
                // Expects inp[0] to be an array of byte values and inp[1] to be either a DateTime
                // or an int error code.
                if (inp == null) return;
                // the record needs one byte at the beginning to specify the total length of the MAPI Record
                // then there is the record
                // the last 8 bytes are the last modification time of the Email
                System.Array mapiVal = (System.Array)inp.GetValue(0);


                // If no date is returned, the ticks stay zero and the record still gets its eight
                // date bytes.
                DateTime lastModified = new DateTime();
                object date = inp.GetValue(1);
                if (date.GetType() == typeof(DateTime))
                    lastModified = (DateTime)date;
                else
                {
                    // should be the mapi error MAPI_E_NOT_FOUND, indicating that the lastModified Property was not provided.
                    if ((int)date != EmailConsts.MAPI_E_NOT_FOUND)
                        Logging.errMsg("unknown Mapi Msg received:" + date.ToString(), null);
                }


                byte[] dateTicks = BitConverter.GetBytes(lastModified.Ticks);
                


                int length = mapiVal.GetLength(0);
                if (length <= 255)
                {
                    if (startPos + 1 + length + 8 >= buffer.Length) // buffer must be enlarged
                    {
                        Logging.infoMsg("Must enlarge buffer for writeMapiRow", null);
                        byte[] newBuffer = new byte[buffer.Length * 2];
                        for (int i = 0; i < buffer.Length; i++)
                            newBuffer[i] = buffer[i];
                        buffer = newBuffer;
                    }

                    buffer[startPos] = (byte)length;
                    startPos += 1;
                    for (int i = mapiVal.GetLowerBound(0); i <= mapiVal.GetUpperBound(0); i++)
                    {
                        // Each element must be a boxed byte, or the unboxing cast throws.
                        buffer[startPos] = (byte)mapiVal.GetValue(i);
                        startPos += 1;
                    }

                    for (int i = 0; i < 8; i++)
                    {
                        buffer[startPos] = dateTicks[i];
                        startPos += 1;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not write mapi row", e);
                //restore old startPOs
                startPos = oldStartPos;
            }
        }

        /// <summary>
        /// Copies only the byte array in inp[0] and ignores the date value. It returns null for
        /// null input.
        /// </summary>
        public static byte[] convertToByteArr(System.Array inp)
        {
            if (inp == null) return null;
            System.Array mapiVal = (System.Array)inp.GetValue(0);
            byte[] buffer = new byte[mapiVal.GetLength(0)];
            int startPos = 0;
            for (int i = mapiVal.GetLowerBound(0); i <= mapiVal.GetUpperBound(0); i++)
            {
                buffer[startPos] = (byte)mapiVal.GetValue(i);
                startPos += 1;
            }

            return buffer;
        }

        public static OlObjectClass getObjectClass(object aItem)
        {
            if (aItem == null) return OlObjectClass.olUnknown;

            try
            {
                Type myType = aItem.GetType();
                // The "Class" member is read by reflection, so any item type exposing it works
                // without a cast to a specific interface. On failure the error is logged and
                // olUnknown is returned.
                return (OlObjectClass)myType.InvokeMember("Class", BindingFlags.GetProperty | BindingFlags.GetField | BindingFlags.Public | BindingFlags.Instance, null, aItem, new object[] { });
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get object class", e);
                return OlObjectClass.olUnknown;
            }
        }

        public static string convertHtmlToTxt(string html)
        {
            if ((html == null) || (html == String.Empty))
                return String.Empty;


            // The non-greedy pattern removes each tag separately, including tags that span lines.
            // For example, "<b>a &amp; b</b>" becomes "a &amp; b" and then "a & b" after decoding.
            Regex regex = new Regex("<(.|\\n)+?>", RegexOptions.IgnoreCase);
            string basicText = regex.Replace(html, String.Empty);
            // Entities are decoded after the tags are removed, so an encoded "&lt;" ends up as
            // literal text instead of being stripped as a tag.
            return HttpUtility.HtmlDecode(basicText);
        }
    }
}
