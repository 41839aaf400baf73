namespace SynServer
{
	/// <summary>
	/// ICSynServer is the interface defined for the CSynServer class.
	/// </summary>
	public interface ICSynServer
	{
		/// <summary>
		/// Native clients bind to these members in this order, so keep it unchanged.
		/// </summary>
		void ShowForm();
		void CloseForm();
		bool FormIsVisible { get;}
		string EditBoxText {get;set;}
		void SetFocusToDotNetForm();
		void ShowMoreDetails();
		void ShowLessDetails();
	}
}
