/*
 * Keeps an ordered trail of navigation steps, each a description plus a model guid, for display as
 * breadcrumbs. BreadcrumbEntry's static factories build the description from localized strings,
 * the search words and an optional filter description. Breadcrumbs appends entries, drops the
 * newest one and deep-copies the trail, so a copy can change without touching the original.
 */
using System;
using Synopsis.Globals;
using System.Collections;
using Synopsis.SearchCore;

namespace Synopsis.DisplayCore
{
	public class Breadcrumbs
	{
		private ArrayList mycrumbs;

		public Breadcrumbs()
		{
			mycrumbs = new ArrayList();
		}

		public void Add(BreadcrumbEntry entry)
		{
			mycrumbs.Add(entry);
		}

		/// <summary>
		/// Each entry is cloned as well, so the copy shares no entry objects with this trail.
		/// </summary>
		public Breadcrumbs getClone()
		{
			Breadcrumbs rett = new Breadcrumbs();
			if(mycrumbs==null)
				return rett;

			foreach(BreadcrumbEntry entry in mycrumbs)
				rett.Add(entry.getClone());
		
			return rett;
		}

		/// <summary>
		/// Returns the internal list itself rather than a copy, so adding or removing through it
		/// changes this trail.
		/// </summary>
		public ArrayList crumbs 
		{
			get
			{
				if(mycrumbs == null)
					return new ArrayList();
				return mycrumbs;
			}
		}

		public int numberCrumbs
		{
			get 
			{
				if(mycrumbs == null)
					return 0;
				return mycrumbs.Count;
			}
		}

		/// <summary>
		/// Removes the newest crumb. An empty trail is left as it is.
		/// </summary>
		public void dropLastCrumb()
		{
			if(this.mycrumbs == null ||this.mycrumbs.Count==0)
				return;
			mycrumbs.RemoveAt(mycrumbs.Count-1);
		}

		public void _dump()
		{
			System.Diagnostics.Debug.WriteLine("dump breadcrumbs");
			foreach(BreadcrumbEntry entry in mycrumbs)
				System.Diagnostics.Debug.WriteLine("crumb desc [" + entry.description + "] guid [" + entry.modelGuid + "]");
			System.Diagnostics.Debug.WriteLine("dump breadcrumbs done");

		}
	}

	public class BreadcrumbEntry
	{
		public string description;
		public string modelGuid; 

		public static BreadcrumbEntry getStartCrumb(string modelGuid)
		{
			BreadcrumbEntry rett = new BreadcrumbEntry();
			rett.modelGuid = modelGuid;
			rett.description = ContentAccess.getString("crumb_start");

			return rett;
		}

		/// <summary>
		/// Each word gets a trailing asterisk. For example, the words "foo" and "bar" add " foo*,
		/// bar*" after the localized prefix.
		/// </summary>
		public static BreadcrumbEntry getNgramSearchCrumb(string modelGuid, ArrayList words, SearchFilter filter)
		{
			BreadcrumbEntry rett = new BreadcrumbEntry();
			rett.modelGuid = modelGuid;
			rett.description = ContentAccess.getString("crumb_contentwith") + renderSearchTextSeparate(words,true);
			if(filter != null)
				rett.description = rett.description + " " + StringUtils.addBrackets(filter.getFilterDescription());
			return rett;
		}

		/// <summary>
		/// A phrase search shows the words joined inside quotes. Otherwise they are listed
		/// separately, without asterisks.
		/// </summary>
		public static BreadcrumbEntry getWordSearchCrumb(string modelGuid, ArrayList words, bool isPhrase, SearchFilter filter)
		{
			BreadcrumbEntry rett = new BreadcrumbEntry();
			rett.modelGuid = modelGuid;
			if(isPhrase)
				rett.description =  ContentAccess.getString("crumb_contentwithwordExact") + renderSearchTextCombined(words);
			else
				rett.description = ContentAccess.getString("crumb_contentwithword") + renderSearchTextSeparate(words,false);
			if(filter != null)
				rett.description = rett.description + " " + StringUtils.addBrackets(filter.getFilterDescription());
			

			return rett;
		}

		/// <summary>
		/// Every word is trimmed and prefixed with a space, with ", " between words. Null or empty
		/// input yields an empty string. Items that are not strings fail the cast.
		/// </summary>
		private static string renderSearchTextSeparate(ArrayList words,bool addAsterisk)
		{												   
			string rett = string.Empty;
			if(words != null && words.Count>0)
			{
				for(int i=0;i<words.Count;i++)
				{	
					if(addAsterisk)
						rett = rett + " " + ((string)words[i]).Trim() + "*";
					else
						rett = rett + " " + ((string)words[i]).Trim();

					if(i != words.Count-1)
						rett = rett + ", ";
				}
			}
			return rett;
		}

		/// <summary>
		/// Words are trimmed and joined by single spaces inside single quotes: "a" and "b" give "
		/// 'a b'". No words give " ''".
		/// </summary>
		private static string renderSearchTextCombined(ArrayList words)
		{
			string rett = " '";
			if(words != null && words.Count>0)
			{
				for(int i=0;i<words.Count;i++)
				{
					rett = rett + ((string)words[i]).Trim();
					if(i != words.Count-1)
						rett = rett + " " ;
				}
			}
			rett = rett + "'";
			return rett;
		}

		public BreadcrumbEntry getClone()
		{
			BreadcrumbEntry rett = new BreadcrumbEntry();
			rett.modelGuid = this.modelGuid;
			rett.description = this.description;
			return rett;
		}

	}

}
