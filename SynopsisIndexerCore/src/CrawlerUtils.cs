/*
 * Static helpers for crawling: a URL protocol check, a fixed list of extensions treated as
 * non-HTML, a scan of raw bytes for an HTML opening tag, and a reader that turns a Picasa ini file
 * into plain text. The helpers share no state, so they can be called in any order.
 */
using System;
using System.IO;

using Synopsis.Globals;

namespace Synopsis.IndexerCore
{
	/// <summary>
	/// Summary description for CrawlerUtils.
	/// </summary>
	public class CrawlerUtils
	{
		public CrawlerUtils()
		{
		}

		public static bool isSupportedProtocol(string url)
		{
			if (url.Length<5)
				return false;
			if (String.Compare(url.Substring(0, 4), "http", true)==0)
				return true;
			return false;
		}

		/// <summary>
		/// Lowercases first, so ".GIF" matches. The extension must include its leading dot: "gif"
		/// returns false, as do null and empty.
		/// </summary>
		public static bool isNonHtmlFileExtension(string ext)
		{
			if (ext==null || ext==String.Empty)
				return false;
			ext=ext.ToLower();
			if (   ext==".gif"
				|| ext==".jpg"
				|| ext==".pdf"
				|| ext==".com"
				|| ext==".css"
				|| ext==".js"
				|| ext==".ini"
				|| ext==".dot"
				|| ext==".png"
				|| ext==".swf"
				|| ext==".txt"
				|| ext==".xml"
				|| ext==".crl") 		
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Checks each start position for "&lt;html&gt;", ignoring the case of each letter. Only
		/// the first min(16384, lenContent-7) positions are tried, so with lenContent 10 only
		/// positions 0 to 2 are checked.
		/// </summary>
		public static bool hasHtmlTag(byte[] content, int lenContent)
		{
			if (lenContent<7)
				return false;
			for (int i=0; i<System.Math.Min(1024*16, lenContent-7); ++i)
			{
				if (content[i+0]=='<')
				if (content[i+1]=='H' || content[i+1]=='h')
				if (content[i+2]=='T' || content[i+2]=='t')
				if (content[i+3]=='M' || content[i+3]=='m')
				if (content[i+4]=='L' || content[i+4]=='l')
				if (content[i+5]=='>')
					return true;
			}
			return false;
		}

		/// <summary>
		/// Reads the whole file with FileShare.ReadWrite, so it can still be read while another
		/// process has it open for writing. Any read error is logged and yields an empty string.
		/// </summary>
		public static string getPicasaMetaInfo(string iniPath)
		{
			try
			{
				FileStream fPicasaIni=null;
				string info;
				try
				{
					fPicasaIni = new FileStream(iniPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					StreamReader sreader = new StreamReader(fPicasaIni);
					info=sreader.ReadToEnd();
					sreader.Close();
					fPicasaIni.Close();
				}
				catch (Exception e)
				{
					Logging.errMsg("could not read picasa ini", e);
					return String.Empty;
				}
				finally
				{
					if (fPicasaIni!=null)
						fPicasaIni.Close();
				}
				
				//in picasa local installation, the html file only contain the name of the picture
				//however the ini files contain further information which we could put into the html file (info retrieved from crawler)
				
				string infoProcessed=info.Replace("[Picasa]","");	//remove unneeded tag
				// Replace removes these prefixes wherever they occur, not only at the start of a
				// line, and leaves the values separated by the file's own line breaks.
				infoProcessed=infoProcessed.Replace("name=","");	
				infoProcessed=infoProcessed.Replace("description=","");
				infoProcessed=infoProcessed.Replace("category=","");
				infoProcessed=infoProcessed.Replace("date=","");
				return infoProcessed;
			}
			catch (Exception e)
			{
				Logging.errMsg("could not read ini picasa", e);
				return String.Empty;
			}
		}
	}
}
