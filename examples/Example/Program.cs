/*
 * Writes two DBVariable records to an XML file in the temp folder with Xml_Serializer, then reads
 * each child of the root back through XMLParser and prints four of its fields. Finally it selects
 * one Value by XPath and prints it as four bytes from Common.Int2ByteArray.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using dalveLix.CommonLibs;
using dalveLix.CommonLibs.DBVariable;

class Program
{
    static void Main()
    {
        // Save a few variable definitions, then read them back through XMLParser.
        string path = Path.Combine(Path.GetTempPath(), "variables.xml");
        List<DBVariable> variables = new List<DBVariable>
        {
            new DBVariable { Name = "Speed", TAG = "DB1", StartByte = 0, Length = 4, VarType = "int", Value = 1500, CreateTime = Common.GetCurrentTime() },
            new DBVariable { Name = "Count", TAG = "DB1", StartByte = 4, Length = 4, VarType = "int", Value = 42, CreateTime = Common.GetCurrentTime() },
        };
        Xml_Serializer.serialize_to_xml(path, variables);

        XMLParser xml = new XMLParser(path);
        foreach (XmlNode node in xml.ReadAllChild(xml.RootNode))
        {
            Console.WriteLine("{0} ({1}, byte {2}) = {3}", xml.ReadNodeValue(node, "Name"), xml.ReadNodeValue(node, "VarType"),
                xml.ReadNodeValue(node, "StartByte"), xml.ReadNodeValue(node, "Value"));
        }

        // The path expects the root element ArrayOfDBVariable with one DBVariable element per
        // item, as XmlSerializer writes a List<DBVariable>, and picks the element whose Name child
        // is Speed.
        string speed = xml.ReadNode("/ArrayOfDBVariable/DBVariable[Name='Speed']/Value");
        // With the big-endian layout the tests check, 1500 = 0x05DC prints as 00-00-05-DC.
        Console.WriteLine("Speed as 4 bytes: " + BitConverter.ToString(Common.Int2ByteArray(int.Parse(speed), 4)));
    }
}
