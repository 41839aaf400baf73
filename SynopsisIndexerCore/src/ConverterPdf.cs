using System;
using Synopsis.Globals;
using ConverterMCpp;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Wraps a native PDF-to-text library that is loaded once per process and shared by all
    /// instances.
    /// </summary>
    public class ConverterPdf
    {
        /// <summary>
        /// This is static and lazily set, with no locking. It stays loaded until ShutDown.
        /// </summary>
        static Wrapper      p2tdllWrapper =       null;

        /// <summary>
        /// standard contructor
        /// </summary>
        public ConverterPdf ()
        {
            
        }

        /// <summary>
        /// Extract text bytes from a pdf file
        /// </summary>
        /// <param name="fileName">full path and file name</param>
        /// <param name="text">byte stream to write text to in UTF-8 format</param>
        /// <returns>byte written to output stream</returns>
        public int      process     (string fileName, byte[] text        
                                    )
        {
            if ((fileName == null) || (fileName == string.Empty))
            {
                Logging.errMsg ("try to convert pdf without path", null);
                return  0;
            }

            if (ensureInit ())
            {
                try
                {
                    // The library writes at most 5,000,000 bytes. The text buffer must be at least
                    // that big, since its real length is not passed.
                    int     ret     =   p2tdllWrapper.ConvertPDF (fileName, text, Consts.maxSizeDoc);
                    if (ret >= 0)
                        return  ret;
                    else
                    {
                        // A negative result from the library is treated as no text, not as an
                        // error.
                        Logging.warnMsg ("converter delivered -1 ", null);
                        return 0;
                    }
                }
                catch (Exception excp)
                {
                    Logging.errMsg ("Pdf converter failed", excp);
                    return  0;
                }
            }
            else
            {
                Logging.errMsg ("Pdf converter init not successful", null);
                return  0; 
            }
        }

        /// <summary>
        /// Has to be executed whehn the current process ends
        /// </summary>
        /// <returns>true</returns>
        public static bool          ShutDown    ()
        {
            // The wrapper is cleared even when unloading fails, so the next ensureInit builds a
            // new one.
            if (p2tdllWrapper == null)
                return  true;
            
            try
            {  
                if (!p2tdllWrapper.UnloadDLL ())
                {
                    Logging.errMsg ("unload dll returned false", null);
                    p2tdllWrapper = null;
                    return  false; 
                }
                
                p2tdllWrapper   =       null;
                
                return  true;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("unload of dll failed", excp);
                p2tdllWrapper   =       null;
                return  false;
            }
        }

        /// <summary>
        /// Checks whether the instance is initialized, if not does so.
        /// </summary>
        /// <returns>false in case the initialization did not work</returns>
        private bool    ensureInit  ()
        {
            try
            {
                // The wrapper is assigned before LoadDLL runs. If loading fails, it is cleared
                // again, so the next call tries once more.
                if (p2tdllWrapper == null)
                {
                    p2tdllWrapper   =   new Wrapper ();
                    if (p2tdllWrapper.LoadDLL ())
                        return  true;
                    else
                    {
                        Logging.errMsg ("could not init p2tdll", null);
                        p2tdllWrapper   =   null;
                        return  false;
                    }
                }
                else
                    return  true;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("severe err in ensure init p2tdll", excp);
                p2tdllWrapper   =   null;
                return  false; 
            }
        }


    }
}
