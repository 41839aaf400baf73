using System;
using System.Collections;
using System.Net;
using System.Text;

using Synopsis.Globals;


namespace Synopsis.DisplayCore
{
	/// <summary>
	/// Utility class for display utils for generic data structures
	/// </summary>
	public class RenderUtils
	{
		#region Member vars

		/// <summary>
		/// Surrogates used for tagging words 
		/// </summary>
		private const char surrStartTag = 'ހ';
		/// <summary>
		/// The two marker characters stand in for the highlight tags while the text is still plain,
		/// so HtmlEncode leaves them alone and they can be swapped for span markup afterwards. A
		/// search term containing either character would produce stray tags.
		/// </summary>
		private const char surrEndTag = 'ށ';

		/// <summary>
		/// a heuristic assumed once - no longer computed
		/// </summary>
		public const int numElemConsiderForSlots = 1000;

		/// <summary>
		/// This caps the recorded occurrences per term. Hits beyond the eighth are neither
		/// highlighted nor used to place a snippet.
		/// </summary>
		private const int maxOcc = 8;

		#endregion


		#region public functions
		
		/// <summary>
		/// Gets a displayable location string for an address
		/// </summary>
		/// <param name="adr">the address</param>
		/// <returns>the location string</returns>
		public static string extractLocationString(GenericAddress adr) {
			if(adr==null)
				return String.Empty;

			switch(adr.getAddressType()){
				case AddressType.FILE_SYSTEM:
					return ((AddressFileSystem)adr).filename;
				case AddressType.DIRECTORY:
					return ((AddressFileDir)adr).dir;
				case AddressType.EMAIL_ATTACHMENT:
					return ((AddressEmailAttachment)adr).filename;
				case AddressType.EMAIL:
					return ContentAccess.getString("in_email");
				case AddressType.FOLDER:
					return ((AddressFolder)adr).folderName;
				case AddressType.URL:
					return ((AddressUrl)adr).url;
				default:
					return String.Empty;
			}
		}


		/// <summary>
		/// Sizes are truncated, not rounded: 1536 gives "1 KB" and 1048575 gives "1023 KB". A uint
		/// tops out near 4 GB.
		/// </summary>
		public static string fileSizeToString(uint sizeByte) {
			if(sizeByte<(1<<10))
				return sizeByte.ToString()+" Bytes";
			
			if(sizeByte<(1<<20))
				return (sizeByte/(1<<10)).ToString()+" KB";

			if(sizeByte<(1<<30))
				return (sizeByte/(1<<20)).ToString()+" MB";

			return (sizeByte/(1<<30)).ToString()+" GB";
		}


		public static string highlightWordsWithin(string baseText, ArrayList wordList) {
			foreach(string word in wordList)
				baseText = StringUtils.tagText(baseText, word, surrStartTag.ToString(), surrEndTag.ToString(), false);

			// Encoding runs after tagging, so tags are matched against raw text and only the final
			// markers become HTML. The markers are looked up encoded, as Mono writes them as
			// numeric entities.
			return(WebUtility.HtmlEncode(baseText).Replace(WebUtility.HtmlEncode(surrStartTag.ToString()),HtmlRendering.html_highlightStartYellow).Replace(WebUtility.HtmlEncode(surrEndTag.ToString()),HtmlRendering.html_highlightEndYellow));
		}
        

        /// <summary>
        /// Renders text highlighted by wordList
        /// </summary>
        /// <param name="baseText">the text to render and highlight</param>
        /// <param name="wordList">the terms to highlight, case insensitve</param>
        /// <param name="onlyWordBegin">only highlight terms at the beginning of a word</param>
        /// <returns>highlighted text</returns>
        public static string highlightWords(string baseText, ArrayList wordList, bool onlyWordBegin)
        {
            // A null or empty text falls through to HtmlEncode, which returns it unchanged. No
            // terms means the whole text is encoded with no highlighting.
            if (baseText == null || baseText == String.Empty || wordList == null || wordList.Count == 0)
                return WebUtility.HtmlEncode(baseText);

            try
            {
                int[] numOccs;
                int[][] charPos,wordPos;

                // compute the occurrences of the terms in wordList in baseText
                generateOccTables(baseText, wordList, onlyWordBegin, maxOcc, out numOccs, out charPos, out wordPos);

                StringBuilder resB = new StringBuilder();

                // produce the resulting string
                highLight(baseText,0,baseText.Length,wordList,maxOcc,numOccs,charPos,resB);
                
                return resB.ToString();
            }
            catch (Exception e)
            {
                Logging.errMsg("could not highlight", e);
                return WebUtility.HtmlEncode(baseText);
            }
        }


		/// <summary>
		/// The isNgram flag turns off the end-of-word check in getOccs, so a term also matches as a
		/// prefix.
		/// </summary>
		public static string getSnipplet(string baseText, int maxNumChars, ArrayList wordList, bool isNgram) {
			if ((baseText==null)||(baseText == String.Empty))
				return baseText;

			try {
				// case 0: wordList is empty: return the first characters
				if ((wordList==null)||(wordList.Count==0))
					return WebUtility.HtmlEncode(baseText.Substring(0,Math.Min(baseText.Length,maxNumChars)));

				int[] numOccs;
				int[][] charPos,wordPos;

				// compute the occurrences of the terms in wordList in baseText
				generateOccTables(baseText, wordList, isNgram, maxOcc, out numOccs, out charPos, out wordPos);

				// The snippet anchors on the earliest first hit of any term. charPos[i][0] is only
				// valid when numOccs[i] is greater than zero.
				int firstTerm = int.MaxValue;
				for (int i=0;i<wordList.Count;i++)
					if ((numOccs[i]>0)&&(charPos[i][0]<firstTerm))
						firstTerm =  charPos[i][0];
				
				// case 1: no terms found: return first characters
				if (firstTerm == int.MaxValue)
					firstTerm = 0;

				// search back for a snipplet beginning
				char c;

				// Up to 30 characters of context are kept before the first hit. Hits within the
				// first 30 characters start the snippet at 0.
				if (firstTerm<=30)
					firstTerm = 0;
				else {
					firstTerm -=30;
					c = baseText[firstTerm];
					// nearest beginning of word
					while ((firstTerm>0)&&(Char.IsLetterOrDigit(c))){
						firstTerm--;
						c = baseText[firstTerm];

					}
				}

				// The snippet length is clipped to the end of the text, so the Substring calls in
				// highLight stay in range.
				int sniplen = Math.Min(baseText.Length-firstTerm,maxNumChars);
				StringBuilder resB = new StringBuilder();

				highLight(baseText,firstTerm,sniplen,wordList,maxOcc,numOccs,charPos,resB);
				
				// mark the file as incomplete
				if (firstTerm+sniplen != baseText.Length )
					resB.Append(" ...");

				return resB.ToString();
			}
			catch (Exception e) {
				Logging.errMsg("could not generate snipplet",e);
				return String.Empty;
			}
		}


		/// <summary>
		/// Computes occurrences of terms in wordList at the begining of a word within baseText.
		/// </summary>
		/// <param name="baseText">the text to analyze</param>
		/// <param name="wordList">contains all terms to be found</param>
		/// <param name="maxOcc">the maximum occurrences per term</param>
		/// <param name="numOccs">occurrences per term</param>
		/// <param name="charPos">character position of the occurrences</param>
		/// <param name="wordPos">positions in the word sequence containing the terms</param>
		private static void generateOccTables(string baseText, ArrayList wordList, bool isNgram, int maxOcc, out int[] numOccs, out int[][] charPos, out int[][] wordPos) {
			// init 
			numOccs = new int[wordList.Count];	
			charPos = new int[wordList.Count][];
			wordPos = new int[wordList.Count][];

			for (int i = 0; i < wordList.Count; i++) {
				charPos[i] = new int[maxOcc];
				wordPos[i] = new int[maxOcc];
			}
			
			for (int i = 0; i < wordList.Count; i++) {
				numOccs[i] = getOccs( baseText, (string) wordList[i], charPos[i], wordPos[i], isNgram);
			}
		}


		/// <summary>
		/// Renders a snipplet
		/// </summary>
		/// <param name="baseText">the base text</param>
		/// <param name="fromPos">the starting pos</param>
		/// <param name="len">the length in characters</param>
		/// <param name="wordList">the terms to highlight</param>
		/// <param name="maxOcc"></param>
		/// <param name="numOccs"></param>
		/// <param name="charPos"></param>
		/// <param name="resB">the resulting snipplet</param>
		private static void highLight(string baseText, int fromPos, int len, ArrayList wordList, int maxOcc, int[] numOccs, int[][] charPos, StringBuilder resB) {
			// rno counts the hits collected so far. The buffers are sized for the worst case of
			// every term filling every slot.
			int rno = 0;

			// compute the occurences to render within the desired area
			int[] highPos = new int[wordList.Count * maxOcc];
			int[] highWordLen = new int[wordList.Count * maxOcc];

			for (int i = 0; i < wordList.Count; i++) {
				// each term
				for ( int j = 0; j < numOccs[i]; j++) {
					// Positions per term increase, so the scan can stop at the first hit past the
					// window. A hit that starts inside the window but runs past its end is still
					// rendered in full, so the output may run slightly past len.
					if (charPos[i][j] > fromPos+len)
						break;

					if (charPos[i][j] >= fromPos) {
						highPos[rno] = charPos[i][j];
						highWordLen[rno] = ((string)wordList[i]).Length;
						rno++;
					}
				}
			}

			// sort accordingly
			if (rno>0)
				Array.Sort(highPos,highWordLen,0,rno);

			// render highlighted text
			int scanRes = 0;
			int scanText = fromPos;

			while (scanText < fromPos + len) {
				// highlight wanted ?
				if ((scanRes < rno)
					&&(highPos[scanRes] == scanText)) {

					resB.Append(HtmlRendering.html_highlightStartYellow); 
					resB.Append(WebUtility.HtmlEncode(baseText.Substring(scanText, highWordLen[scanRes]))); 

					resB.Append(HtmlRendering.html_highlightEndYellow);
					scanText +=highWordLen[scanRes];
					
					// skip duplicated terms
					for (int lastPos=highPos[scanRes] ; (scanRes < rno) && (highPos[scanRes] == lastPos) ; scanRes++);

				}
				else {
					int runEnd = fromPos + len;
					// Plain text is copied up to the next hit or the window end, whichever comes
					// first.
					if ((scanRes < rno) && (highPos[scanRes] > scanText) && (highPos[scanRes] < runEnd))
						runEnd = highPos[scanRes];

					resB.Append(WebUtility.HtmlEncode(baseText.Substring(scanText, runEnd - scanText)));
					scanText = runEnd;
				}
			}
		}
		
		
		/// <summary>
		/// Counts occurrences of word at the one given character position w/o whitespace in front of it
		/// and stores them in charpos. Does not match words in the middle of 
		/// words, e.g. [abc].abc.[abc]X [word]123word44word
		/// </summary>
		/// <param name="baseText">the text to search for words</param>
		/// <param name="word">the term to search for</param>
		/// <param name="charPos">char-pos of occurrences</param>
		/// <param name="wordPos">word-pos of occurrencs</param>
		/// <param name="isNgram">whether the current word is an ngram</param>
		/// <returns>occurences</returns>
		private static int getOccs(string baseText, string word, int[] charPos, int[] wordPos, bool isNgram) {
			bool wordStart = true;
			int j = 0;
			int maxOcc = charPos.Length;
			
			int wordNr = 0;
			
			word = word.ToLower();

			for ( int i = 0; i < baseText.Length; i++) {
				char c = baseText[i];

				if (Char.IsLetterOrDigit(c)) {
					if (wordStart) {
						bool match = true;
						int wlen = 0;
						
						while ( match 
								&& (wlen < word.Length) 
								&& (i+wlen<baseText.Length) 
								) {
							if (Char.ToLower(baseText[i+wlen]) != word[wlen] ) 
							{
								match = false;
							}
							else {
								wlen++;
							}
						}
						
						if ( match && (wlen == word.Length)
							) {
							// full match
							if (isNgram 
								||(i+wlen == baseText.Length)
								|| !Char.IsLetterOrDigit(baseText[i + word.Length])) {
								// update positions
								charPos[j] = i;
								wordPos[j] = wordNr;
								j++;
								// This stops once the caller's arrays are full.
								if (j == maxOcc) {
									return j;
								}
							}
						}
						// wordNr counts every word start, matched or not, so it gives the word
						// index of each hit.
						wordNr++;
					}
					// else: scan till next word
					wordStart = false;
				}
				else {
					wordStart = true;
				}
			} // for end:
			return j;
		}


		/// <summary>
		/// Shortens a string by replacing the middle characters with ...
		/// </summary>
		/// <param name="x">the string to shorten</param>
		/// <param name="maxLen">the max length of the result</param>
		/// <returns>the shortened string</returns>
		public static string shortenStringInMiddle(string x, int maxLen) {
			if ((x == null) || (x == String.Empty) || (x.Length <= maxLen))
				return x;

			// The result is maxLen/2 + 3 + maxLen/2 characters, so it can exceed maxLen. For 10 it
			// gives 5+3+5=13.
			return (x.Substring(0, maxLen/2) + "..."+ x.Substring(x.Length-(maxLen/2)));
		}


		/// <summary>
		/// Tests whether the string is a numeric string
		/// </summary>
		/// <param name="x">to test</param>
		/// <returns>yes-no</returns>
		private static bool isNumber(string x) {
			if ((x == String.Empty)||(x == null))
				return false;

			for (int i = 0; i < x.Length; i++) {
				if (!Char.IsNumber(x[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Gets an UI suitable abstract of an URL
		/// </summary>
		/// <param name="baseUrl">the URL</param>
		/// <returns>abstract</returns>
		public static string getUrlAbstract(string baseUrl) {
			if (baseUrl.Length <= 6) 
				return baseUrl;

			int i = baseUrl.LastIndexOf(".");

			if (i <= 1) 
				return baseUrl;

			// A numeric last part, as in an IP address, leaves the input unchanged.
			if ((i < baseUrl.Length-1)
					&& isNumber(baseUrl.Substring(i + 1)))
				return baseUrl;

			String url = baseUrl.Substring(0, i);

			i = url.IndexOf(".");

			if (i < 0)
				return upperfirst(url);
			else
				return upperfirst(url.Substring(i + 1));
		}

		
		public static string upperfirst(string x) {
			// Strings of length one or less are returned unchanged, even when lowercase.
			if ((x == String.Empty)||(x == null)||(x.Length <= 1)||Char.IsUpper(x[0]))
				return x;
			return Char.ToUpper(x[0])+x.Substring(1);
		}

		#endregion
		
	}
}
