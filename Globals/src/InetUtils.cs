/*
 * Reports internet connectivity by calling InternetGetConnectedState in wininet.dll through
 * platform invoke and returning its result, with the connection-description flags discarded. If
 * the call throws, for instance because the library cannot be loaded, the method logs the error
 * and returns true.
 */
using System;
using System.Runtime.InteropServices;

namespace Synopsis.Globals
{    
    public class InetUtils
	{
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        public InetUtils()
		{
		}

        public static bool isConnectedToInternet()
        {
            try
            { 
                int desc;
                return InternetGetConnectedState(out desc, 0);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not check connection to inet, assume connected", e);
                return true;
            }
        }
	}
}
