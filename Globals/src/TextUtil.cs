using System.Drawing;

namespace Synopsis.Globals
{
	/// <summary>
	/// some text utils
	/// </summary>
	public class TextUtil
	{
		private TextUtil()
		{
		}

		/// <summary>
		/// calculates the size of the printed text
		/// </summary>
		/// <param name="graphics"></param>
		/// <param name="text"></param>
		/// <param name="font"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public static Size GetTextSize(Graphics graphics, string text, Font font, Size size) 
		{
			if(text.Length == 0)
				return Size.Empty;

			StringFormat stringFormat = new StringFormat();
			stringFormat.FormatFlags = StringFormatFlags.FitBlackBox;

			RectangleF rect = new RectangleF(0, 0, size.Width, size.Height);
			CharacterRange[] characterRange = { new CharacterRange(0, text.Length) };
			Region[] stringRegions = new Region[1];

			stringFormat.SetMeasurableCharacterRanges(characterRange);
			stringRegions = graphics.MeasureCharacterRanges(text, font, rect, stringFormat);
			
			Rectangle measureRect = Rectangle.Round(stringRegions[0].GetBounds(graphics));
			stringRegions[0].Dispose();
			stringFormat.Dispose();
			return new Size( measureRect.Width, measureRect.Height );
		}
	}
}
