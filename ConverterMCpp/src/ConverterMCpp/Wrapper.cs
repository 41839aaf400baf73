using System;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ConverterMCpp
{
    /// <summary>Native module handle of the PDF-to-text library (opaque).</summary>
    public struct HINSTANCE__ { }
    /// <summary>Native PDF-to-text processor (opaque).</summary>
    public struct P2TProcessor { }

    public class Wrapper
    {
        public static byte[] byteArray = null;
        /// <summary>
        /// While both remain -1, the callback's bounds check blocks every write.
        /// </summary>
        public static int curConverterPos = -1;
        public static int maxBufferLen = -1;
        unsafe private HINSTANCE__* hDLL;
        unsafe private P2TProcessor* pP2TProcessor;

        /// <summary>
        /// The native PDF-to-text library cannot be had here; the PdfPig package does its work,
        /// so there is nothing to load.
        /// </summary>
        public bool LoadDLL()
        {
            return true;
        }

        public bool UnloadDLL()
        {
            return true;
        }

        /// <summary>
        /// Writes the text of the PDF as UTF-8 into text, at most maxLen bytes, and returns the
        /// number of bytes written; -1 when the file cannot be read.
        /// </summary>
        public unsafe int ConvertPDF(string path, byte[] text, int maxLen)
        {
            byteArray = text;
            curConverterPos = 0;
            maxBufferLen = Math.Min(maxLen, text.Length);
            try
            {
                using (PdfDocument doc = PdfDocument.Open(path))
                {
                    foreach (Page page in doc.GetPages())
                    {
                        StringBuilder words = new StringBuilder();
                        foreach (Word w in page.GetWords())
                            words.Append(w.Text).Append(' ');
                        byte[] b = Encoding.UTF8.GetBytes(words.Append('\n').ToString());
                        fixed (byte* p = b)
                            Module.ContentCallBackFunc((sbyte*)p, b.Length);
                    }
                }
                return curConverterPos;
            }
            catch (Exception)
            {
                return -1;
            }
        }

    }
}
