using System.Runtime.InteropServices;
using System.Text;

namespace Synopsis.Globals
{
	/// <summary>
	/// some win32 api calls
	/// </summary>
	public class WinAPI
	{
        /// <summary>
        /// retrieves the name of the current visual style
        /// </summary>
        /// <param name="pszThemeFileName"></param>
        /// <param name="dwMaxNameChars"></param>
        /// <param name="pszColorBuff"></param>
        /// <param name="cchMaxColorChars"></param>
        /// <param name="pszSizeBuff"></param>
        /// <param name="cchMaxSizeChars"></param>
        /// <returns></returns>
        [DllImport("UxTheme.dll", EntryPoint="GetCurrentThemeName", CharSet = CharSet.Unicode)]
        public static extern int GetCurrentThemeName(StringBuilder pszThemeFileName, 
            int dwMaxNameChars, StringBuilder pszColorBuff, int cchMaxColorChars, StringBuilder pszSizeBuff, 
            int cchMaxSizeChars);

        /// <summary>
        /// IsAppThemed indicates, whether a visual style is currently used for the window and the controls.
        /// </summary>
        /// <returns></returns>
        [DllImport("UxTheme.dll")]
        public static extern bool IsAppThemed();
	}
}
