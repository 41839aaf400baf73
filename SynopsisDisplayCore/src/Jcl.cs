using System;
using Synopsis.SearchCore;
using Synopsis.Globals;

namespace Synopsis.DisplayCore	
{
	public class Jcl	
	{		
		const char phraseIdentifier='"';
		const char onlyEmails1 = 'e';
		const char onlyEmails2 = 'm';
		const char onlyFiles1 = 'f';
		const char onlyFiles2 = 'd';
		const char onlyPics = 'p';

		public Jcl(){}
		
		/// <summary>
		/// check query for phrase characters, filter commands, file types.
		/// </summary>
		/// <param name="query"></param>
		/// <param name="isPhrase"></param>
		/// <param name="filter"></param>
		/// <returns></returns>
		public static void analyzeQuery(ref string query, bool isngram, out bool isPhrase,out SearchFilter filter)
		{
			isPhrase = false;
			if (isngram==false)
			{
				isPhrase = query.IndexOf(phraseIdentifier) >= 0;
			}
			filter = null;
			
			//first part - filter comands at begin or end of keyword list
			if (query != null && query.Length>2)
			{
				char ch = ' ';
				bool foundCommandChar=false;
				// Start, then end, then middle. Only the first match is used, e.g. "m foo" becomes
				// "foo" with ch='m'.
				if (Char.IsLetter(query[0])==true && Char.IsSeparator(query[1])==true ) 
				{
					// kommt zu Beginn der Anfrage 
					foundCommandChar=true;
					ch = char.ToLower(query[0]); // case insensitiv
					query = query.Substring(2);
				}
				else if (Char.IsLetter(query[query.Length - 1])==true && Char.IsSeparator(query[query.Length -2])==true)  
				{
					// kommt zu Ende der Anfrage 
					foundCommandChar=true;
					ch = char.ToLower(query[query.Length-1]); // case insensitiv
					query = query.Substring(0, query.Length - 2);
				}
				else 
				{	
					//search command characters in middle of query
					int cnt = 1; // potentially one char in front of position
					// cnt stops at Length-2 so that cnt+1 stays in range. Removing the letter
					// leaves both spaces: "foo e bar" becomes "foo  bar".
					while (cnt < query.Length-1 && foundCommandChar==false) 
					{
						if (Char.IsSeparator(query[cnt-1])==true && Char.IsLetter(query[cnt])==true && Char.IsSeparator(query[cnt + 1])==true) 
						{
							foundCommandChar=true;
							ch = char.ToLower(query[cnt]); // case insensitiv
							query = query.Substring(0, cnt) + query.Substring(cnt + 1);
						}
						cnt++;
					}
				}
				
				//we have found a command character now deal with it
				if (foundCommandChar==true) 
					switch (ch) 
				{
					case onlyEmails1 :
					case onlyEmails2 :
					{
						filter = new SearchFilter();
						filter.activateFilterContentType();
						filter.setValidContentType((byte)ContentType.EMAIL_MESSAGE);
						filter.setValidContentType((byte)ContentType.EMAIL_ADR);
						break;
					}
					case onlyFiles1 :
					case onlyFiles2 :
					{
						filter = new SearchFilter();
						filter.activateFilterContentType();
						filter.setValidContentType((byte)ContentType.REGULAR_FILE);
						filter.setValidContentType((byte)ContentType.FILENAME_ONLY);
						break;
					}
					case onlyPics:
					{
						filter = new SearchFilter();
						filter.activateFilterContentType();
						filter.setValidContentType((byte)ContentType.PIC_FILE);
						filter.setValidContentType((byte)ContentType.PICASA_FILE);
						break;
					}
				}//end switch deal with found char
			}//end check query...

			//second part - filter layout at file extension in middle of list
			// "foo .pdf"
			int ind = query.IndexOf(".");
			if (ind >= 0 && ind != query.Length - 1)
			{ 
				//we found a "."-commands 
				if (ind == 0 || query.Substring(ind-1,1)==" ")//first character or after separator
				{
					if (Char.IsLetter(query,ind+1)) 
						//after the "." comes a letter
					{ 
						//get the entire extension
						int endExt=ind+2;
						for (; endExt < query.Length && Char.IsLetterOrDigit(query,endExt); endExt++) {}
						string extension = query.Substring(ind, endExt - ind);
						//create filter if not already there
						if (filter == null) filter = new SearchFilter();
						//find out wether we have got a filetype or a regular extension
						bool foundFileTypeExtension=true;
						// N-gram search filters on the raw extension text. Otherwise only
						// extensions that map to a known FileType are used, and those also
						// restrict results to regular files.
						if (isngram==true)
						{
							filter.activateFilterExtension();
							filter.setFilterExtension(extension);
						}
						else
						{
					        FileType ft = ContentUtils.convertExtensionToFileType(extension);
					        if (ft != Globals.FileType.UNKNOWN)
					        {
						        filter.activateFilterFileType();
						        filter.setValidFileType(ft);
						        filter.activateFilterContentType();
						        filter.setValidContentType((byte)ContentType.REGULAR_FILE);
					        }
					        else
					        {
						        // An unknown extension is left in the query.
						        foundFileTypeExtension=false;
					        }
						}
						if (foundFileTypeExtension)
						{				    
							//remove the extension
							string new_query = String.Empty;
							if (ind > 0) 
							{
								new_query = query.Substring(0, ind);
							}
							if (endExt < query.Length) 
							{
								new_query = new_query + " " + query.Substring(endExt);
							}
							query = new_query;
						}
					}
				}
			}
		}

	}
}
