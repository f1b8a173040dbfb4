/*
 * Turns objects into XML or JSON text and back, using XmlSerializer and DataContractJsonSerializer
 * over in-memory streams. The serializer is built from the object's runtime type, so a null object
 * fails at GetType.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace pellenix.system.webservice.tunnel
{
    public class Serialization
    {
        public static String SerializeToXml(object serializebleObject)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                XmlSerializer ser = new XmlSerializer(serializebleObject.GetType());
                ser.Serialize(ms, serializebleObject);

                using (StreamReader sr = new StreamReader(ms))
                {
                    // Serializing leaves the position at the end. Without rewinding, ReadToEnd
                    // would return an empty string.
                    ms.Position = 0;
                    return sr.ReadToEnd();
                }
            }
        }

        public static T DeserializeFromXml<T>(string xmlString)
        {
            // Reads the string as text, so the encoding its declaration names (utf-8) does not
            // switch the reader.
            using (StringReader sr = new StringReader(xmlString))
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are refused and no resolver is set, so the reader fetches no external
                // entities or documents.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;

                using (XmlReader reader = XmlReader.Create(sr, settings))
                {
                    return (T)ser.Deserialize(reader);
                }
            }
        }

        public static String SerializeToJson(Object serializebleObject)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(serializebleObject.GetType());
                ser.WriteObject(ms, serializebleObject);

                using (StreamReader sr = new StreamReader(ms))
                {
                    // The rewind is needed for the same reason as in SerializeToXml.
                    ms.Position = 0;
                    return sr.ReadToEnd();
                }
            }
        }

        public static T DeserializeFromJson<T>(String jsonString)
        {
            // ReadObject takes a stream, so the string is first encoded into UTF-16 bytes.
            Byte[] byteArray = Encoding.Unicode.GetBytes(jsonString);

            using (MemoryStream ms = new MemoryStream(byteArray))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(ms);
            }
        }
    }
}
