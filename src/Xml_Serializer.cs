using System;
using System.Xml.Serialization;
using System.IO;


namespace dalveLix.CommonLibs
{
    public static class Xml_Serializer
    {
        /// <summary>
        /// Serializes an object to XML format.
        /// </summary>
        /// <param name="path">Absolute path of the XML file to be saved.</param>
        /// <param name="obj">The object that will be serialized</param>
        public static void serialize_to_xml(string path, object obj)
        {
            // Uses the runtime type rather than the declared type, so a derived object is written
            // with its own members and must be read back with that same type.
            XmlSerializer xs = new XmlSerializer(obj.GetType());
            string xml_string = string.Empty;
            using (StringWriter string_writer = new StringWriter())
            {
                xs.Serialize(string_writer, obj);
                xml_string = string_writer.ToString();
            }
            // The text is fully serialized before the file is opened, so a serialization failure
            // never truncates an existing file. The declaration produced through a StringWriter
            // names UTF-16, so the file is written in UTF-16 too.
            using (StreamWriter file_writer = new StreamWriter(path, false, System.Text.Encoding.Unicode))
            {
                file_writer.Write(xml_string);
            }
        }

        /// <summary>
        /// Deserializes an object from the proviede XML document path.
        /// </summary>
        /// <param name="path">Absolute path of the XML file to be loaded.</param>
        /// <param name="object_type">The type of the object that is to be decoded from the XML file. Returned object needs to be cast into this object.</param>
        /// <returns>Object. need to be cast to the proper type.</returns>
        public static object deserialize_from_xml(string path, Type object_type)
        {
            // The type must match the root element that was written, or Deserialize throws an
            // InvalidOperationException; the caller casts the result.
            XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(object_type);
            using (StreamReader file_reader = new StreamReader(path))
                return xs.Deserialize(file_reader);
        }

        /// <summary>
        /// Deserializes an object from the proviede XML document path.
        /// </summary>
        /// <typeparam name="T">type name</typeparam>
        /// <param name="path">Absolute path of the XML file to be loaded.</param>
        /// <returns>returns an object</returns>
        public static T deserialize_from_xml<T>(string path)
        {
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
            using (StreamReader file_reader = new StreamReader(path))
            {
                return (T)xs.Deserialize(file_reader);
            }
        }
    }
}
