using System;
using System.Collections;

using Synopsis.Globals;

namespace Synopsis.DisplayCore
{
    /// <summary>
	/// states of render engine
	/// </summary>
	public class UIModel
	{
        /// <summary>
        /// The history stack is keyed by this id, so it must be unique for each model.
        /// </summary>
        public String modelID;              // identifies this model

		/// <summary>
		/// Maps click guids to commands for the current page only.
		/// </summary>
		public Hashtable commands;			// commands object
		public PageLayout layout;		    // class defining layout

        public int numResults;              // number of results       
        public ulong[] results;             // list of docIds containing rare string / word
        public int[] searchStats;			// stats of search

        public ArrayList wordList;          // list of search words
        public string entryPanelText;       // string we pushed to entry panel

        public bool isNgramSearch;          // ngram or trigram search active?
        public string originalEntryPanelText;   // search string as to entry panel (before filter was extracted)

        public Breadcrumbs breadcrumbs;     // breadcrumbs with information about operations chosen by the user

        public bool filterByDate;           // filter by date
        /// <summary>
        /// Kept so that paging or detail changes can repeat the same date range.
        /// </summary>
        public DateTime filterFromDate;     // from date (also set if !filterByDate for reuse later)
        public DateTime filterToDate;       // to date (also set if !filterByDate for reuse later)

        /// <summary>
        /// Intermediate models, such as ngram searches, are left off the history stack when
        /// replaced.
        /// </summary>
        public bool isIntermediate;         // model is not kept on the back/forward stack
		
		public UIModel()
		{
            this.modelID = MathUtils.generateGUID();
		}

        public static UIModel StartModel()
        {
            UIModel model = new UIModel();

            model.commands = new Hashtable();
            model.layout = PageLayout.DefaultLayout();
            model.numResults = 0;
            model.results = new ulong[0];
            model.searchStats = new int[0];
            model.wordList = new ArrayList();
            model.entryPanelText = "";
            model.breadcrumbs = new Breadcrumbs();
            model.breadcrumbs.Add(BreadcrumbEntry.getStartCrumb(model.modelID));

            model.isIntermediate = false;
            model.isNgramSearch = false;

            return model;
        }
	}
}
