/*
 * Provides static helpers for reversible string encryption, XML file persistence and an HTTP
 * reachability probe. en encrypts ASCII text with Rijndael using a 32-byte key computed in code
 * and a fresh random IV, and returns "pyx" followed by the Base64 IV and the Base64 ciphertext. de
 * reverses exactly that layout and returns any text that lacks it unchanged, so plain and
 * encrypted values can be passed through the same call. serializeXml and deserializeXml write and
 * read an object with XmlSerializer, reporting failure as false or null instead of throwing.
 * CheckConnection downloads a fixed test file, through a given proxy if one is passed, and treats
 * the connection as working only when the body reads "testok".
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Synopsis.Globals
{
    public class AppMgmtUtils
    {
        // -------------------------------------------------------
        // private test stuff
        // -------------------------------------------------------
        private const string ProxyTestUrl = "http://www.vendor.example/support/proxytest/test.txt";

        // -------------------------------------------------------
        // public encryption/decryption methods
        // -------------------------------------------------------
        public static string en(string x)
        {
            // Create AES-256 Key
            var Key = new byte[32];
            // always the same
            Key[0] = 211;
            Key[1] = 222;
            // The remaining 30 key bytes each add the two previous bytes modulo 256, so en and de
            // rebuild the same 256-bit key without storing it; this loop and the one in de must
            // stay identical or earlier output no longer decrypts.
            for (int i = 2; i < 32; i++)
            {
                Key[i] = (byte)((Key[i - 1] + Key[i - 2]) & 0xFF);
            }

            // Encode string
            var encoding = new ASCIIEncoding();
            // ASCIIEncoding turns every character outside 7-bit ASCII into '?', so such characters
            // do not come back out of de.
            var encodedBytes = encoding.GetBytes(x);

            // Encrypt string
            var rijndael = Rijndael.Create();
            // Rijndael.Create makes a random IV on each call, so encrypting the same text twice
            // gives different output; the IV therefore travels inside the returned string.
            var IV = rijndael.IV;
            var cryptoTransform = rijndael.CreateEncryptor(Key, IV);
            var memoryStream = new MemoryStream();
            var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
            cryptoStream.Write(encodedBytes, 0, encodedBytes.Length);
            // FlushFinalBlock writes the padded last block; without it memoryStream would be
            // missing the final ciphertext bytes.
            cryptoStream.FlushFinalBlock();
            var retBytes = memoryStream.ToArray();

            // Convert encrypted string
            string returnValue = Convert.ToBase64String(retBytes);
            string IVString = Convert.ToBase64String(IV);

            // The default 16-byte IV always encodes to 24 Base64 characters with "==" padding, so
            // the result is 3 prefix characters, 24 IV characters, then the ciphertext; de depends
            // on these fixed offsets.
            return "pyx" + IVString + returnValue;
        }

        public static string de(string text)
        {
            if (text == null) return null;
            // 27 is the 3-character prefix plus the 24-character IV, so shorter text cannot be en
            // output and is returned as is; the prefix check below ignores case.
            if (text.Length < 27) return text;
            if (text.Substring(0, 3).ToLower() != "pyx") return text;

            var IVstr = text.Substring(3, 24);
            // Create AES-256 Key
            var Key = new byte[32];
            // always the same
            Key[0] = 211;
            Key[1] = 222;
            for (int i = 2; i < 32; i++)
            {
                // Same derivation as in en; both must produce the same bytes.
                Key[i] = (byte)((Key[i - 1] + Key[i - 2]) & 0xFF);
            }
            // Create Rijndael Objekt
            var rijndael = Rijndael.Create();
            // Output variable
            string returnValue;

            // convert from Base64 to binary
            byte[] bIV, cryptedBytes;
            try
            {
                bIV = Convert.FromBase64String(IVstr);
                cryptedBytes = Convert.FromBase64String(text.Substring(27));
            }
            catch (Exception)
            {
                // Malformed Base64 means the text only looks like en output, so it is handed back
                // unchanged rather than treated as an error.
                return text;
            }

            try
            {
                // create decryption object
                var cryptoTransform = rijndael.CreateDecryptor(Key, bIV);

                // memory stream with encrypted string
                var memoryStream = new MemoryStream(cryptedBytes, 0, cryptedBytes.Length);

                // memory stream to CryptoStream
                var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read);

                // decryption
                var bytes = new byte[1024];
                var bytelength = cryptoStream.Read(bytes, 0, 1024);
                var encoding = new ASCIIEncoding();
                returnValue = encoding.GetString(bytes, 0, bytelength);
            }
            catch (Exception)
            {
                // A wrong key, damaged IV or bad padding makes decryption throw, and the caller
                // then gets an empty string rather than the input.
                returnValue = "";
            }
            return returnValue;

        }

        /// <summary>
        /// Replaces aFilePath with the XML form of obj and returns false instead of throwing when
        /// the old file can't be deleted, obj is null (GetType throws) or serialization fails; a
        /// failure after the delete may leave no file or a partial one.
        /// </summary>
        public static bool serializeXml(object obj, string aFilePath)
        {
            StreamWriter objStreamWriter = null;
            XmlSerializer x = null;
            try
            {
                x = new XmlSerializer(obj.GetType());
                if (File.Exists(aFilePath))
                {
                    try
                    {
                        File.Delete(aFilePath);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                objStreamWriter = new StreamWriter(aFilePath);
                x.Serialize(objStreamWriter, obj);
                objStreamWriter.Close();
                // Nulling the writer after a successful Close stops the finally block from closing
                // it again; on an exception path finally closes the writer that is still open.
                objStreamWriter = null;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (objStreamWriter != null) objStreamWriter.Close();
                objStreamWriter = null;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the file is missing or unreadable or its XML doesn't match aType, so
        /// callers must check for null before casting the result.
        /// </summary>
        public static object deserializeXml(string aPath, System.Type aType)
        {
            StreamReader objStreamReader = null;
            object myObject;
            try
            {
                objStreamReader = new StreamReader(aPath);
                var x = new XmlSerializer(aType);
                myObject = x.Deserialize(objStreamReader);
            }
            catch (Exception)
            {
                myObject = null;
                if (objStreamReader != null) objStreamReader.Close();
                return null;
            }
            finally
            {
                if (objStreamReader != null) objStreamReader.Close();
            }
            return myObject;
        }

        // Check the connection using the given proxy
        public static bool CheckConnection(WebProxy webProxy)
        {
            return CheckConnection(ProxyTestUrl, webProxy);
        }

        // Check the connection to the specified URL.  Test if we can get the expected output (need to have "testok" in the txt file hosted there)
        private static bool CheckConnection(string testURL, System.Net.WebProxy webProxy)
        {
            Boolean returnValue = false;
            try
            {
                var objRequest = (HttpWebRequest)WebRequest.Create(testURL);
                // With no proxy passed, the request keeps its default proxy setting.
                if (webProxy != null)
                {
                    objRequest.Proxy = webProxy;
                }
                var objResponse = (HttpWebResponse)objRequest.GetResponse();
                var sr = new StreamReader(objResponse.GetResponseStream());
                var s = sr.ReadToEnd();
                // The whole body must equal "testok" ignoring case: "TestOK" passes, but "testok"
                // followed by a newline fails.
                if (s != null && s.ToLower().Equals("testok")) returnValue = true;
                sr.Close();
                objResponse.Close();
            }
            catch
            {
                // ignored
            }
            // A DNS, connection, HTTP error status or read failure throws into the empty catch
            // above, so the method reports false.
            return returnValue;
        }
    }
}
