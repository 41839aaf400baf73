/*
 * Static helpers that compute a SHA-256 hash of a byte range and encrypt or decrypt with
 * RijndaelManaged under a caller-supplied 32-byte key. The hash object, the cipher object, a fixed
 * IV and encrypt's output stream are created lazily and then shared by all later calls. encrypt
 * and decrypt both call initRij before building a transform, so the IV is set whichever one runs
 * first. Failures are logged and returned as false or null instead of being thrown.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace Synopsis.Globals
{
	/// <summary>
	/// encrypts and decrypts data with the given key
	/// </summary>
    public sealed class Crypter
    {
        /// <summary>
        /// Created on the first non-empty hash request and reused afterwards.
        /// </summary>
        static SHA256 mySha;

        /// <summary>
        /// initialize crypter
        /// </summary>
        public Crypter()
        {      
        }

        public static int HashBlockSize = 8192;

        /// <summary>
        /// computes the sha256 hash of a part of the buffer
        /// </summary>
        /// <param name="data"></param>
        /// <param name="from"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static byte[] getEncryptionHash(byte[] data, int from, int len)
        {
            try
            {
                // A zero-length range yields 32 zero bytes, the size of a SHA-256 hash, instead of
                // the hash of empty input.
                if (len == 0)
                {
                    return new byte[32];
                }
        
                if (mySha == null)
                {
                    mySha = new SHA256Managed();
                }
                return mySha.ComputeHash(data, from, len);
            }
            catch (Exception ex)
            {
                Logging.errMsg("could not get hash", ex);
                // Callers get null on any failure, such as a range outside the array.
                return null;
            }   
        }

        /// <summary>
        /// Default RijndaelManaged settings apply: 128-bit blocks, CBC mode and PKCS7 padding.
        /// </summary>
        private static RijndaelManaged myRijndael = null;

        /// <summary>
        /// Shared by every encrypt call; it is rewound rather than recreated.
        /// </summary>
        private static MemoryStream msCrypt = null;
 
        private static byte[] IV = null;
                
        public static int EncryptionBlockSize = 16;
        /// <summary>
        /// Key length in bytes; encrypt and decrypt reject any other length.
        /// </summary>
        public static int EncryptionKeySize = 32;

        /// <summary>
        /// decrypt a buffer
        /// </summary>
        /// <param name="key"></param>
        /// <param name="dataIn"></param>
        /// <param name="from"></param>
        /// <param name="len"></param>
        /// <param name="dataOut"></param>
        /// <param name="dataOutLen"></param>
        /// <returns></returns>
        public static bool decrypt(byte[] key, byte[] dataIn, int from, int len, out byte[] dataOut, out int dataOutLen)
        {
            try 
            {
                if (key == null || key.Length != EncryptionKeySize)
                {
                    dataOut = null; dataOutLen = 0;
                    Logging.errMsg("key invalid", null); 
                    return false;
                }

                if (!initRij())
                {
                    dataOut = null; dataOutLen = 0;
                    return false;
                }
                    
                // Builds a decryptor from the caller's key and the shared IV. TransformFinalBlock
                // handles the whole range in one call and strips the padding.
                ICryptoTransform ict = myRijndael.CreateDecryptor(key, IV);    
                dataOut = ict.TransformFinalBlock(dataIn, from, len);
                dataOutLen = dataOut.Length;
                return true;
            } 
            catch (Exception ex)
            {
                Logging.errMsg("severe err in encryption", ex );
                dataOut = null; dataOutLen = 0;
                return false;
            }
        }

        /// <summary>
        /// encrypts a buffer
        /// </summary>
        /// <param name="key"></param>
        /// <param name="dataIn"></param>
        /// <param name="from"></param>
        /// <param name="len"></param>
        /// <param name="dataOut"></param>
        /// <param name="dataOutLen"></param>
        /// <returns></returns>
        public static bool encrypt(byte[] key, byte[] dataIn, int from, int len, out byte[] dataOut, out int dataOutLen)
        {
            try
            {
                if (key == null || key.Length != EncryptionKeySize)
                {
                    dataOut = null; dataOutLen = 0;
                    Logging.errMsg("key invalid", null); 
                    return false;
                }

                if (!initRij())
                {
                    dataOut = null; dataOutLen = 0;
                    return false;
                }

                if (msCrypt == null)
                {
                    msCrypt = new MemoryStream();
                }
                else
                {
                    // Rewinding reuses the buffer. Bytes from a longer earlier result stay past
                    // the new position but are not copied out.
                    msCrypt.Seek(0, System.IO.SeekOrigin.Begin);
                }
                
                ICryptoTransform ict = myRijndael.CreateEncryptor(key, IV);
                // The CryptoStream is not disposed here, because disposing it would also close
                // msCrypt, which later calls reuse.
                CryptoStream cs = new CryptoStream( msCrypt, ict, CryptoStreamMode.Write );
                cs.Write(dataIn, from, len);
                // Writes the final padded block. With 16-byte blocks, 20 input bytes become 32
                // output bytes, and 16 input bytes also become 32.
                cs.FlushFinalBlock();
                dataOutLen = (int)msCrypt.Position;
                dataOut = new byte[dataOutLen];
                // GetBuffer exposes the whole internal buffer, which can be longer than the
                // result, so only dataOutLen bytes are copied.
                Array.Copy(msCrypt.GetBuffer(), dataOut, dataOutLen);
                return true;
            }
            catch (Exception ex)
            {
                Logging.errMsg("severe err in encryption", ex );
                dataOut = null; dataOutLen = 0;
                return false;
            }
         }

        /// <summary>
        /// initializes the rijndahel peer
        /// </summary>
        private static bool initRij()
        {
            try
            {
                if (myRijndael == null)
                {
                    myRijndael = new RijndaelManaged();
                    // Set once together with the cipher object, so every key is used with this
                    // same IV.
                    IV = new byte[16] { 47, 213, 168, 124, 80, 166, 32, 58, 95, 141, 3, 38, 217, 145, 177, 84 };
                }
                return true;
            }
            catch (Exception ex)
            {
                Logging.errMsg("could not init encryptor", ex);
                return false;
            }
        }
    }
}
