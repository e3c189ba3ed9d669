/*
 * Tests for XMLParser and Xml_Serializer. One parser builds and edits a document in a temp file
 * through slash paths. A second parser opened on the same path must then see every edit, with no
 * save call in between. Other tests read XML from a string, load filtered and sorted table views,
 * and round-trip a serialized variable.
 */
using System;
using System.IO;
using Xunit;
using dalveLix.CommonLibs;
using dalveLix.CommonLibs.DBVariable;

public class XmlTests
{
    /// <summary>
    /// Every test shares one folder under the system temp path. CreateDirectory does nothing when
    /// the folder exists, so repeated runs overwrite the same files.
    /// </summary>
    static string TempFile(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "CommonLibsTests");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    [Fact]
    public void EditsAreSavedToTheFileAndReadBack()
    {
        string path = TempFile("edit.xml");
        XMLParser xml = new XMLParser();
        xml.CreateXmlDoc(path, "Root");
        xml.CreateAttribute(xml.CreateNode(xml.RootNode, "Item", "one"), "id", "1");
        // There are two Item nodes. The later asserts show that the single-path calls act on the
        // first, while Item[2] keeps id 9.
        xml.CreateAttribute(xml.CreateNode(xml.RootNode, "Item", "again"), "id", "9");
        xml.Insert("/Root", "Other", "", "two");
        xml.Insert("/Root/Item", "", "kind", "k");
        // Each pair is name and value. An empty name makes the value the node text, so Row gets
        // attribute a="x" and text "text".
        xml.Insert("/Root", "Row", new[] { new[] { "a", "x" }, new[] { "", "text" } });
        xml.Insert("/Root", "Gone", "", "x");
        xml.UpdateNode("/Root/Other", "three");
        xml.UpdateAttribute("/Root/Item", "id", "2");
        xml.DeleteNode("/Root/Gone");
        xml.DeleteAttribute("/Root/Item", "kind");

        XMLParser saved = new XMLParser(path);
        Assert.Equal("one", saved.ReadNode("/Root/Item"));
        Assert.Equal("2", saved.ReadAttribute("/Root/Item", "id"));
        Assert.Null(saved.ReadAttribute(saved.GetNodeByName("Item"), "kind"));
        Assert.Equal("three", saved.ReadNodeValue(saved.RootNode, "Other"));
        Assert.Equal("x", saved.ReadAttribute("/Root/Row", "a"));
        Assert.Equal("text", saved.ReadNode("/Root/Row"));
        Assert.True(saved.IsExistNode("Row"));
        Assert.False(saved.IsExistNode("Gone"));
        Assert.Equal("9", saved.ReadAttribute("/Root/Item[2]", "id"));
        // Four children remain, two Item plus Other and Row, because Gone was deleted.
        Assert.Equal(4, saved.ReadAllChild("/Root").Count);

        // Assert.Throws demands exactly Exception, so a derived exception type would fail these
        // checks.
        Assert.Throws<Exception>(() => xml.Insert("/None", "A", "", "x"));
        Assert.Throws<Exception>(() => xml.Insert("/None", "A", new[] { new[] { "a", "x" } }));
        Assert.Throws<Exception>(() => xml.UpdateNode("/None", "x"));
        Assert.Throws<Exception>(() => xml.UpdateNode(xml.RootNode, "None", "x"));
        Assert.Throws<Exception>(() => xml.UpdateAttribute("/None", "a", "x"));
        Assert.Throws<Exception>(() => xml.DeleteNode("/None"));
        Assert.Throws<Exception>(() => xml.DeleteAttribute("/None", "a"));
    }

    [Fact]
    public void AStringIsReadLikeAFile()
    {
        // The two-argument constructor takes XML text rather than a file path.
        XMLParser xml = new XMLParser("<a><b id='7'>x</b><c>y</c></a>", "");
        Assert.Equal("x", xml.ReadNode("/a/b"));
        Assert.Equal("7", xml.ReadAttribute(xml.GetNodeByName("b"), "id"));
        Assert.Equal(new[] { "x", "y" }, xml.ReadAllChildallValue("/a"));
        Assert.True(xml.IsExistNode(xml.RootNode, "c"));
        // A missing child read this way yields an empty string, whereas ReadNode on a missing path
        // throws.
        Assert.Equal("", xml.ReadNodeValue(xml.RootNode, "d"));
        Assert.Throws<Exception>(() => xml.ReadNode("/a/d"));
    }

    [Fact]
    public void TablesAreReadFromXmlFiles()
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "view.xml"),
            "<Rows><Row><Name>b</Name></Row><Row><Name>c</Name></Row><Row><Name>a</Name></Row></Rows>");
        // The parser is given only the bare name. The filter drops c and the sort gives a, b.
        System.Data.DataView view = new XMLParser("view.xml").GetDataViewByXml("Name <> 'c'", "Name");
        Assert.Equal(new object[] { "a", "b" }, new[] { view[0]["Name"], view[1]["Name"] });

        string path = TempFile("set.xml");
        File.WriteAllText(path, "<Rows><Row><Name>a</Name></Row></Rows>");
        XMLParser xml = new XMLParser();
        Assert.Equal("a", xml.GetDataSetByXml(new Uri(path).AbsoluteUri).Tables["Row"].Rows[0]["Name"]);
        // The same file loads when passed as a file URI, but the plain path gives null.
        Assert.Null(xml.GetDataSetByXml(path));
        // Null filter and sort leave the single row.
        Assert.Single(new XMLParser(path).GetDataViewByXml(null, null));
    }

    [Fact]
    public void SerializedVariablesReadBack()
    {
        string path = TempFile("variable.xml");
        Xml_Serializer.serialize_to_xml(path, new DBVariable { Name = "count", VarType = "int", Value = 42 });
        Assert.Equal(42, ((DBVariable)Xml_Serializer.deserialize_from_xml(path, typeof(DBVariable))).Value);
        DBVariable read = Xml_Serializer.deserialize_from_xml<DBVariable>(path);
        Assert.Equal("count", read.Name);
        Assert.Equal(42, read.Value);
        // The serialized element names follow the type and property names.
        Assert.Equal("count", new XMLParser(path).ReadNode("/DBVariable/Name"));
    }
}
