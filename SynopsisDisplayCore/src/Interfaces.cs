using Synopsis.Globals;

namespace Synopsis.DisplayCore
{
	public interface INavigateButton
	{
		void setStateFwd(bool isEnabled);

		void setStateRev(bool isEnabled);
	}

    public enum CommandID
    { 
        /// <summary>
        /// The values are explicit, with UNKNOWN set to 255, so each ID fits in a byte.
        /// </summary>
        LAUNCH_ADDRESS=100,             // launch an address - selecting from launch with menu
        CREATE_NEW_MAIL=101,            // create a new e-mail
        SHOW_MORE=102,                  // popup window for more search results
        POP_MODEL=103,                  // pop model stack
	    DRILL_DATE=104,                 // window to shows files to a given date
	    SHOW_FROM_TO=105,               // window to show email correspondnets
	    SWITCH_DETAILLEVEL=106,         // change detail level of a popup window
        LAUNCH_CONTEXT_MENU=107,        // show the context menu of a block
        LAUNCH_CONTEXT_EMAILADR=108,    // show the context menu for an email adr
        UNKNOWN=255,
    }

    /// <summary>
    /// Three levels, least detail first; the files name them in several ways, so the other names
    /// are aliases.
    /// </summary>
    public enum DetailLevel
    {
        Min=0, COMPRESSED=Min, NORMAL_DETAIL=Min,
        Normal=1, NORMAL=Normal, MAX_DETAIL=Normal, STANDARD=Normal,
        Detail=2, DETAIL=Detail, SUPER_DETAIL=Detail,
    }


	/// <summary>
	/// Interface for showing breadcrumbs
	/// </summary>
	public interface IBreadcrumb
	{
		void setBreadcrumb(Breadcrumbs crumbs);
	}


	/// <summary>
	/// Interface for the entry panel
	/// </summary>
	public interface IEntrypanel
	{
        void setEntryText(string text);
        
        void setDetailLevel(DetailLevel level);
	}
	
	/// <summary>
	/// Interface for showing a context menu
	/// </summary>
	public interface IContextMenu {
		void showContextMenuForFile(GenericAddress file, GenericAddress container);

        void showContextMenuForEmailAdr(string emailadr);
	}
}
