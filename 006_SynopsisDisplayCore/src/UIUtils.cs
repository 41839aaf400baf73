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
			// All these tables have 16 slots, one per content-type index.
			byte[] renderOrder = new byte[16];

			renderOrder[0] = (byte) ContentType.FOLDER;
			renderOrder[1] = (byte) ContentType.EMAIL;
			renderOrder[2] = (byte) ContentType.FILES;
			renderOrder[3] = (byte) ContentType.FILES_OR_EMAIL_ATTACHMENTS;
			renderOrder[4] = (byte) ContentType.ARTICLE;
			renderOrder[5] = (byte) ContentType.APPLICATION;
			renderOrder[6] = (byte) ContentType.HTML;
			renderOrder[7] = (byte) ContentType.AUDIO;
			//filler
			for (int i = 8; i <=15; i ++)
				renderOrder[i] = (byte) ContentType.ALL;
			return renderOrder;
		}

		public static int[] getDisplayFromDefault() {
			int[] result =  new int[16];
			// Every slot is set to zero, which new int[] already guarantees.
			for (int i = 0; i <=15; i ++)
				result[i] = 0;
			return result;
		}

		public static int[] getMaxItemsPerContentType() {
			int[] result =  new int[16];
			for (int i = 0; i <= 15; i++)
				result[i] = defaultNumDisplayItem;
			return result;
		}

		public static DetailLevel[] getDefaultDetailLevel() {
			DetailLevel[] result = new DetailLevel[16];
			for (int i = 0; i <= 15; i++)
				result[i] = DetailLevel.STANDARD;
			return result;
		}
	}
}
