/*
 * Splits text into runs of letters and digits. convertToWordList only returns those runs.
 * parseSearchText lowercases the text, hashes each run's UTF-8 bytes into a 5-byte fingerprint
 * with the shared hasher, and marks the search mode in the top bit of the first byte. It joins up
 * to fifty fingerprints, optionally followed by caller-supplied bytes.
 */
using System;
using System.Collections;
using System.Text;

using Synopsis.Globals;


namespace Synopsis.SearchCore
{
	public class SearchUtils
	{
		private static HashUtils hasher = new HashUtils();
		private const int maxWordsToSearch = 50;

		public SearchUtils()
		{
		}


		/// <summary>
		/// Any character that is not a letter or digit ends a word: "ab, c1" gives "ab" and "c1",
		/// and an empty string gives an empty list.
		/// </summary>
		public static ArrayList convertToWordList(string baseText)
		{
			bool inEntity = false;
			int start = 0;
			char c;
			ArrayList words = new ArrayList();

			for(int i=0;i<baseText.Length;i++)
			{
				c = baseText[i];

				if(Char.IsLetterOrDigit(c))
				{
					if(!inEntity)
					{
						start = i;
						inEntity = true;

					}
				}
				else
				{
					if(inEntity)
					{
						


						words.Add(baseText.Substring(start,i-start));
						inEntity = false;
					}


				}



			}

			// A word running to the end of the text is never closed by the loop, so it is added
			// here.
			if(inEntity)
			{
				words.Add(baseText.Substring(start));
			}

			return words;
			
		}




		public static byte[] parseSearchText(string text, bool useNgrams, out ArrayList finalWords, byte[] toAddId)
		{
			

			finalWords = new ArrayList();
			
			// convert text to lower
			text = text.ToLower();

			// stores ngrams for searching
			byte[] ngrams = new byte[250];
			int ngramCounter = 0;

			// convert to utf8 and find words
			UTF8Encoding utf8 = new UTF8Encoding();
			
			// size of utf8 text representation (buffer)
			int totalLen = text.Length;

			// Sized for the whole text, so any single word's UTF-8 bytes fit at offset 0.
			byte[] utf8Text = new byte[utf8.GetMaxByteCount(totalLen)];




			// indices for current text run
			int pos = 0;
			int end = 0;

			// tmp
			char c;
			byte[] calcFingerprint = new byte[5];
			bool inWord, wordFinished;
			string word;



			while(pos < totalLen)
			{
				inWord = false;



				// proceed until letter or digit occurs
				while(pos < totalLen && !inWord)
				{
					c = text[pos];
					if(Char.IsLetterOrDigit(c))
					{
						inWord = true;
					}
					else
					{
						pos++;
					}
				}
				// now in word


				if(inWord)
				{
					wordFinished = false;
					end = pos;

					// find end of word
					while(end < totalLen && !wordFinished)
					{
						c = text[end];
						if(!Char.IsLetterOrDigit(c))
						{
							wordFinished = true;
						}
						else
						{
							end++;
						}
					}


					// wordFinished or end of string
					// current word between pos and end indices



					if(end-pos >= 2 || !useNgrams)
					{
						// Reaching here means the word has at least two characters or useNgrams is
						// off; shorter words are skipped and never reach finalWords.
						word = text.Substring(pos,end-pos);
						finalWords.Add(word);

						int len = utf8.GetBytes(text,pos,end-pos,utf8Text,0);




						hasher.getHashId40(utf8Text,0,len, calcFingerprint);
		
						pos = end;


						// Bit 7 of the first fingerprint byte is set for n-gram search and cleared
						// for whole words.
						if(useNgrams)
							ngrams[ngramCounter*5] = (byte)(calcFingerprint[0] | 0x80); // use ngrams
						else
							ngrams[ngramCounter*5] = (byte)(calcFingerprint[0] & 0x7f);

						ngrams[ngramCounter*5+1] = calcFingerprint[1];
						ngrams[ngramCounter*5+2] = calcFingerprint[2];
						ngrams[ngramCounter*5+3] = calcFingerprint[3];
						ngrams[ngramCounter*5+4] = calcFingerprint[4];

						ngramCounter++;

						// Fifty fingerprints fill the 250-byte buffer exactly; setting pos past
						// totalLen ends the outer loop.
						if(ngramCounter == maxWordsToSearch)
						{
							pos = Int32.MaxValue;
						}
					}
					else
					{
						// word too short, do not use
						pos = end;

					}


					// proceed
				}

				
			}

			// With no words and nothing to append, the result is null rather than an empty array.
			if(ngramCounter == 0 && toAddId == null)
				return null;

			byte[] result;

			// The toAddId bytes follow the fingerprints unchanged; with no words the result is
			// just toAddId.
			if(toAddId != null)
			{
				result = new byte[ngramCounter*5+toAddId.Length];
			}
			else
			{
				result = new byte[ngramCounter*5];
			}

			for(int i=0;i<ngramCounter*5;i++)
			{
				result[i] = ngrams[i];
			}

			if(toAddId != null)
			{
				for(int i=0;i<toAddId.Length;i++)
				{
					result[ngramCounter*5+i] = toAddId[i];
				}
			}

			return result;
}
	}
}
