/*
 * Declares a callback signature carrying a sender and a boolean load result.
 */
namespace Synopsis.SearchCore
{
	public delegate void LoadedEventHandler(object sender, bool loadOK);
}
