/*
 * Writes any object to an XML file and reads one back with XmlSerializer. Failures are logged and
 * reported as false or null instead of being thrown.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Synopsis.Globals
{
   public class SerializerUtils
   {
      public SerializerUtils()
      {
      }
      /// <summary>
      /// Any existing file is deleted first; if that fails, the error is only logged and writing is
      /// still attempted. Returns false on any serialization or write error.
      /// </summary>
      public static bool serializeXml(object obj, string aFilePath)
      {
         StreamWriter sWriter=null;
         try
         {
            XmlSerializer mySerializer = new XmlSerializer(obj.GetType());
            if(File.Exists(aFilePath))
            {
               try
               {
                  File.Delete(aFilePath);
               }
               catch(System.Exception e)
               {
                  Logging.errMsg("could not delete old file while serialize",e);
               }
            }

            sWriter=new StreamWriter(aFilePath);
            mySerializer.Serialize(sWriter, obj);
            sWriter.Close();
            sWriter=null;
         }
         catch(System.Exception aException)
         {
            Logging.errMsg("could not serialize "+aFilePath,aException);
            if(sWriter!=null)
               sWriter.Close();
            sWriter=null;
            return false;
         }
         finally
         {
            if(sWriter!=null)
               sWriter.Close();
            sWriter=null;
         }
         return true;
      }
      /// <summary>
      /// The caller must cast the result to aType. Returns null when the file is missing or is not
      /// valid XML for that type.
      /// </summary>
      public static object deserializeXml(string aPath,System.Type aType)
      {
         StreamReader sReader=null;
         try
         {
            sReader = new StreamReader(aPath);
            XmlSerializer deserializer= new XmlSerializer(aType);
            return deserializer.Deserialize(sReader);
         }
         catch(System.Exception aException)
         {
            Logging.errMsg("could not deserialize "+aPath,aException);
            if(sReader!=null)
               sReader.Close();
            return null;
         }
         finally
         {
            if(sReader!=null)
               sReader.Close();
         }
      }
    }
}
