namespace ConverterMCpp
{
    public class Wrapper
    {
        public static byte[] byteArray = null;
        /// <summary>
        /// While both remain -1, the callback's bounds check blocks every write.
        /// </summary>
        public static int curConverterPos = -1;
        public static int maxBufferLen = -1;
        unsafe private HINSTANCE__* hDLL;
        unsafe private P2TProcessor* pP2TProcessor;

    }
}
