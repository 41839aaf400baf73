/*
 * Copies each chunk of converted UTF-8 bytes into the byte array shared through Wrapper's static
 * fields, advancing the shared position across calls, and declares kernel32 imports for loading
 * and freeing a native module.
 */
using System.Runtime.InteropServices;
using ConverterMCpp;

unsafe class Module
{

    [System.Security.SuppressUnmanagedCodeSecurity]
    [DllImport("kernel32")]
    public static extern HINSTANCE__* LoadLibraryA(sbyte* lpLibFileName);

    [System.Security.SuppressUnmanagedCodeSecurity]
    [DllImport("kernel32")]
    public static extern int FreeLibrary(HINSTANCE__* hLibModule);

    /// Callback to get converted string.
    public static void ContentCallBackFunc(sbyte* i_szStr, int i_size)
    {
        int i = 0;

        if (0 < i_size)
        {
            do
            {
                // Bytes past the limit are skipped but still consumed, so the position never
                // exceeds maxBufferLen; with a limit of 10, position 8 and size 5, only 2 bytes
                // are stored.
                if (Wrapper.curConverterPos < Wrapper.maxBufferLen)
                {
                    Wrapper.byteArray[Wrapper.curConverterPos] = (byte)i_szStr[i];
                    Wrapper.curConverterPos++;
                }
                i++;
            } while (i < i_size);
        }
    }
}
