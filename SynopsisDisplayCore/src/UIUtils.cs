/*
 * Builds the UI's default per-content-type display settings, each as a fresh 16-slot array indexed
 * by content type value: a drawing order, an all-zero starting offset, an item cap and a detail
 * level. Callers get a new array on every call, so changing one does not affect later defaults.
 */
using Synopsis.Globals;


namespace Synopsis.DisplayCore
{
	/// <summary>
	/// Default display settings for the UI
	/// </summary>
	public class UIUtils
	{
		private const int defaultNumDisplayItem = 10;
		/// <summary>
		/// Render prefs
		/// </summary>
		/// <returns>render order</returns>
		public static byte[] getRenderOrderDefault() {
			// The first eight slots give the drawing order of the shown content types; the loop
			// below fills the remaining slots.
			byte[] renderOrder = new byte[16];

			renderOrder[0] = (byte) ContentType.REGULAR_FILE;
			renderOrder[1] = (byte) ContentType.EMAIL_MESSAGE;
			renderOrder[2] = (byte) ContentType.EMAIL_FILE;
			renderOrder[3] = (byte) ContentType.PIC_FILE;
			renderOrder[4] = (byte) ContentType.PICASA_FILE;
			renderOrder[5] = (byte) ContentType.FIREFOXHISTORY;
			renderOrder[6] = (byte) ContentType.EMAIL_ADR;
			renderOrder[7] = (byte) ContentType.FILENAME_ONLY;
			//filler: the unused types 5 and 9..15, each once, so no section is drawn twice
			for (int i = 8; i <=15; i ++)
				renderOrder[i] = (byte) (i == 8 ? 5 : i);
			return renderOrder;
		}

		public static int[] getDisplayFromDefault() {
			int[] result =  new int[16];
			for (int i = 0; i <=15; i ++)
				result[i] = 0;
			return result;
		}

		/// <summary>
		/// Every one of the 16 types gets the same cap of ten items.
		/// </summary>
		public static int[] getMaxItemsPerContentType() {
			int[] result =  new int[16];
			for (int i = 0; i <= 15; i++)
				result[i] = defaultNumDisplayItem;
			return result;
		}

		public static DetailLevel[] getDefaultDetailLevel() {
			DetailLevel[] result = new DetailLevel[16];
			// STANDARD is an alias of Normal, the middle of the three detail levels.
			for (int i = 0; i <= 15; i++)
				result[i] = DetailLevel.STANDARD;
			return result;
		}
	}
}
