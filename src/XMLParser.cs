/*
 * Holds one XmlDocument, loaded from a file path or an XML string or built new, and reads,
 * inserts, updates and deletes its nodes and attributes by XPath or by child name. The document,
 * its root element and the file path are shared by every method: the string-path methods run XPath
 * against xmldoc, and most edit methods save the whole document to xmlPath right after the change,
 * while the XmlNode-based UpdateAttribute and DeleteNode change memory only. Name lookups scan
 * direct children and take the first match. Most failures come back as a plain Exception carrying
 * only the original message.
 */
using System.Xml;
using System.Data;
using System.IO;
using System;


namespace dalveLix.CommonLibs
{
    /// <summary>
    /// XMLParser 的摘要描述。
    /// </summary>
    public class XMLParser
    {
        /// <summary>
        /// Target of every Save; set by the path constructor and by CreateXmlDoc only.
        /// </summary>
        private string xmlPath;
        /// <summary>
        /// The in-memory document that every read and edit works on; it stays null after the
        /// parameterless constructor.
        /// </summary>
        private XmlDocument xmldoc = null;
        /// <summary>
        /// Set only by XMLLoad, XMLLoadStr and CreateXmlDoc; GetNodeByName(string) builds its XPath
        /// from this element's name.
        /// </summary>
        private XmlNode rootNode = null;

        /// <summary>
        /// Leaves xmldoc, rootNode and xmlPath null, so CreateXmlDoc or the XMLDoc setter has to
        /// run before any read or edit.
        /// </summary>
        public XMLParser()
        {
            
        }

        /// <summary>
        /// XMLParser建構子
        /// </summary>
        /// <param name="strPath">XML文件路徑</param>
        public XMLParser(string strPath)
        {
            // xmlPath must be set first, because XMLLoad reads the field rather than taking a
            // parameter.
            xmlPath = strPath;
            xmldoc = XMLLoad();
        }

        /// <summary>
        /// XMLParser建構子
        /// </summary>
        /// <param name="XMLStr">XML字串</param>
        /// <param name="Type">未使用</param>
        public XMLParser(string XMLStr,string Type)
        {
            // No file path is set here, so the edit methods that save to xmlPath will fail.
            xmldoc = XMLLoadStr(XMLStr);
        }

        /// <summary>
        /// Xml document
        /// </summary>
        public XmlDocument XMLDoc
        {
            // Replaces only the document; rootNode and xmlPath keep their earlier values, so
            // root-based lookups and saves still follow the old ones.
            set { xmldoc = value; }
            get { return xmldoc; }
        }

        /// <summary>
        /// 开启的xml档案路径名称 (唯读)
        /// </summary>
        public string XMLPath
        {
            get { return xmlPath; }
        }

        /// <summary>
        /// 开启的xml档案 root node
        /// XMLDoc.SelectSingleNode("//" + RootNode) 
        /// </summary>
        public XmlNode RootNode
        {
            get { return rootNode; }
        }

        public void CreateXmlDoc(string XmlFilePath, string RootNodeName)
        {
            try
            {
                // The current document is discarded and rebuilt with the declaration first and a
                // single empty root element.
                xmldoc = new XmlDocument();
                XmlNode node = xmldoc.CreateXmlDeclaration("1.0", "utf-8", "");
                xmldoc.AppendChild(node);
                rootNode = xmldoc.CreateElement(RootNodeName);
                xmldoc.AppendChild(rootNode);
                xmldoc.Save(XmlFilePath);
                // Assigned only after Save succeeds, so if saving throws, the new document is
                // already in memory while later saves still go to the previous path.
                this.xmlPath = XmlFilePath;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary> 
        /// 讀取xml節點的值 
        /// </summary> 
        /// <param name="node">要讀取的節點 /bookstore/book[1]/title</param> 
        /// <returns>xml節點的值</returns> 
        public string ReadNode(string node)
        {
            string value = "";
            try
            {
                // SelectSingleNode returns null when nothing matches, and reading InnerText then
                // throws, so a missing node surfaces as an Exception, not as an empty string.
                XmlNode xmlnode = xmldoc.SelectSingleNode(node);
                value = xmlnode.InnerText;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return value;
        }

        /// <summary>
        /// 取得 ParentNode 裡名為 Node 的值
        /// </summary>
        /// <param name="ParentNode"></param>
        /// <param name="Node"></param>
        /// <returns></returns>
        public XmlNode GetNodeByName(XmlNode ParentNode, string Node)
        {
            try
            {
                // Only direct children are checked, names are compared exactly including any
                // prefix, and the first match wins; null means no child has that name.
                foreach (XmlNode tmpnode in ParentNode.ChildNodes)
                {
                    if (tmpnode.Name == Node)
                        return tmpnode;
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 取得xml某節點
        /// 解釋 : 已知 Node 的名稱, 尋找該 Node YodeNode
        /// </summary>
        /// <param name="NodeName">節點名稱 如 : ReportTemplete,P,Iner, ... </param>
        /// <returns></returns>
        public XmlNode GetNodeByName(string NodeName)
        {
            try
            {
                // With root "Config" and NodeName "Item" the XPath is "Config//Item", the first
                // Item element at any depth below the document element; a null rootNode makes this
                // line throw.
                string tmpNodeName = this.rootNode.Name + "//" + NodeName;
                XmlNode NodeTarget = xmldoc.SelectSingleNode(tmpNodeName);
                return NodeTarget;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 取得xml某節點
        /// 解釋 : 已知 ParamRef 的 ParentNode, 尋找到該 Node YodeNode
        /// </summary>
        /// <param name="ParentNode">父節點</param>
        /// <param name="Node">要搜查的ParamRef</param>
        /// <returns></returns>
        public static XmlNode GetNode(XmlNode ParentNode, string Node)
        {
            try
            {
                // Same scan as the instance GetNodeByName(XmlNode, string), usable without an
                // XMLParser instance.
                foreach (XmlNode tmpnode in ParentNode.ChildNodes)
                {
                    if (tmpnode.Name == Node)
                        return tmpnode;
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 读取特定节点的值
        /// </summary>
        /// <param name="ParentNode">父节点</param>
        /// <param name="NodeName">节点名称</param>
        /// <returns></returns>
        public string ReadNodeValue(XmlNode ParentNode, string NodeName)
        {
            try
            {
                XmlNode node = null;
                foreach (XmlNode tmpnode in ParentNode.ChildNodes)
                {
                    if (tmpnode.Name == NodeName)
                    {
                        node = tmpnode;
                        break;
                    }
                }
                // When no child matched, node is still null and this throws; the catch turns that,
                // and a null ParentNode, into an empty string.
                return node.InnerText;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary> 
        /// 判斷儲存格是否存在 
        /// </summary>
        /// <param name="node">要判斷的儲存格 /bookstore/book[1]/brief</param> 
        /// <returns>是否存在</returns> 
        public bool IsExistNode(string node)
        {

            XmlElement root = xmldoc.DocumentElement;
            // Matches by tag name among all descendants of the root, not by XPath: "book" finds
            // any book element at any depth, and the root element itself is never counted.
            XmlNodeList nodelist = root.GetElementsByTagName(node);
            if (nodelist.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// 判断节点是否存在
        /// </summary>
        /// <param name="Node">父节点</param>
        /// <param name="node">要查找的节点</param>
        /// <returns></returns>
        public bool IsExistNode(XmlNode Node, string node)
        {
            try
            {
                // Only direct children of Node are checked; a null Node throws and is rethrown as
                // a plain Exception.
                foreach (XmlNode tmpnode in Node.ChildNodes)
                {
                    if (tmpnode.Name == node)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary> 
        /// 讀取xml節點屬性的值 
        /// </summary> 
        /// <param name="node">節點 /bookstore/book[1]</param> 
        /// <param name="attribute">屬性 id</param> 
        /// <returns>xml節點屬性的值</returns> 

        public string ReadAttribute(string node, string attribute)
        {
            string value = "";
            try
            {
                XmlNode xmlnode = xmldoc.SelectSingleNode(node);
                // An empty attribute name reads the node's text instead; a missing attribute makes
                // the indexer return null and the Value access throw.
                value = attribute.Equals("") ? xmlnode.InnerText : xmlnode.Attributes[attribute].Value;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return value;
        }

        /// <summary>
        /// 讀取Node的屬性值
        /// </summary>
        /// <param name="Node">節點</param>
        /// <param name="AttributeName">屬性</param>
        /// <returns></returns>
        public string ReadAttribute(XmlNode Node, string AttributeName)
        {
            try
            {
                // Returns the first attribute whose name matches, or null when none does; a node
                // without an attribute collection, such as a text node, makes the loop throw.
                foreach (XmlAttribute xmlAttr in Node.Attributes)
                {
                    if (xmlAttr.Name == AttributeName)
                    {
                        return xmlAttr.InnerText;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary> 
        /// 讀取一個節點下的所有子節點的值 
        /// </summary> 
        /// <param name="node">節點</param> 
        /// <returns>該節點的所有子節點的值</returns> 
        public string[] ReadAllChildallValue(string node)
        {
            int i = 0;
            string[] allchildvalue = new string[0];
            XmlNode xmlnode = xmldoc.SelectSingleNode(node);
            XmlNodeList xmlnodelist = xmlnode.ChildNodes;
            if (xmlnodelist.Count > 0)
            {
                allchildvalue = new string[xmlnodelist.Count];
                // The foreach casts every child to XmlElement, so each child must be an element;
                // the array has one slot per child in document order.
                foreach (XmlElement xmlelement in xmlnodelist)
                {
                    allchildvalue[i] = xmlelement.InnerText;
                    i++;
                }
            }
            return allchildvalue;
        }

        /// <summary> 
        /// 讀取指定父節點下的所有子節點 
        /// </summary> 
        /// <param name="node">指定父節點</param> 
        /// <returns>父節點下的所有子節點對象</returns> 
        public XmlNodeList ReadAllChild(string node)
        {
            // Not wrapped in try: a path that matches nothing raises the NullReferenceException
            // directly.
            XmlNode xmlnode = xmldoc.SelectSingleNode(node);
            XmlNodeList xmlnodelist = xmlnode.ChildNodes;
            return xmlnodelist;
        }

        /// <summary>
        /// 指定節點下的所有子節點 
        /// </summary>
        /// <param name="Node"></param>
        /// <returns></returns>
        public XmlNodeList ReadAllChild(XmlNode Node)
        {
            return Node.ChildNodes;
        }

        /// <summary> 
        /// 通過xml得到DataView 
        /// </summary> 
        /// <param name="strWhere">过滤条件</param> 
        /// <param name="strSort">排序方式</param> 
        /// <returns>过滤后的DataView</returns> 
        public DataView GetDataViewByXml(string strWhere, string strSort)
        {
            try
            {
                string strXmlPath = XMLPath;
                string strCurrentPath = System.AppDomain.CurrentDomain.BaseDirectory.ToString();

                // A relative XMLPath is taken from the base directory; an absolute one is used as is.
                string PathTemp = Path.Combine(strCurrentPath, strXmlPath);

                DataSet ds = new DataSet();
                // The file is read again from disk, so unsaved in-memory edits to xmldoc are not
                // seen here.
                ds.ReadXml(PathTemp);

                // Only the first table is used; a file that yields no tables throws here and ends
                // in the null return.
                DataView dataview = new DataView(ds.Tables[0]);
                // Sort and RowFilter are each applied only when given, e.g. strSort "Name DESC"
                // with strWhere "Price > 10".
                if (strSort != null)
                {
                    dataview.Sort = strSort;
                }
                if (strWhere != null)
                {
                    dataview.RowFilter = strWhere;
                }

                return dataview;
            }
            catch (Exception)
            {
                // Any failure, from a missing file to a bad filter expression, gives null, so
                // callers must check for it.
                return null;
            }
        }

        /// <summary> 
        /// 通過xml得到DataSet 
        /// </summary> 
        /// <param name="strXmlPath">XML文件絕對路徑</param> 
        /// <returns>DataSet, 無資料表時為 null</returns> 
        public DataSet GetDataSetByXml(string strXmlPath)
        {
            try
            {
                DataSet dataset = new DataSet();
                // GetXmlFullPath passes a path through only when it holds a colon after the first
                // character: "C:\data\a.xml" is read, while "data\a.xml" becomes null, ReadXml
                // throws and the method returns null.
                dataset.ReadXml(GetXmlFullPath(strXmlPath));

                // A file that parses but yields no tables also gives null, so null cannot tell a
                // read failure from an empty result.
                if (dataset.Tables.Count > 0)
                {
                    return dataset;
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 創建一個新的節點 並在指定的節點中插入
        /// </summary>
        /// <param name="ParentNode">要插入的父節點</param>
        /// <param name="NodeName">節點名稱</param>
        /// <param name="NodeValue">節點值</param>
        /// <returns></returns>
        public XmlNode CreateNode(XmlNode ParentNode, string NodeName, string NodeValue)
        {
            try
            {
               
                XmlElement xmlelem;
                // Elements are created from xmldoc, so ParentNode must belong to this same
                // document or AppendChild throws.
                xmlelem = xmldoc.CreateElement(NodeName);
                xmlelem.InnerText = NodeValue;
                ParentNode.AppendChild(xmlelem);
                // Every call writes the whole document, so adding many nodes means one full save
                // per node.
                xmldoc.Save(this.xmlPath);
                return xmlelem;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 創建節點的屬性 名稱 與值
        /// </summary>
        /// <param name="Node">指定的節點</param>
        /// <param name="AttributeName">屬性名稱</param>
        /// <param name="AttributeVal">屬性值</param>
        public void CreateAttribute(XmlNode Node, string AttributeName, string AttributeVal)
        {
            try
            {    
                XmlAttribute xmlatt;
                xmlatt = xmldoc.CreateAttribute(AttributeName);
                xmlatt.InnerText = AttributeVal;
                // Append replaces an existing attribute of the same name, so this also updates a
                // value that is already present.
                Node.Attributes.Append(xmlatt);
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary> 
        /// 插入xml節點或屬性 
        /// </summary> 
        /// <param name="node">節點</param>
        /// <param name="element">要插入的節點名稱(element 與 attribute 為空值時 插入節點 或 屬性 為 null)</param> 
        /// <param name="attribute">要插入的屬性名稱</param>
        /// <param name="value">插入節點或屬性的值</param> 
        public void Insert(string node, string element, string attribute, string value)
        {
            try
            {
                // xn is null when the path matches nothing, and the later SetAttribute or
                // AppendChild then throws.
                XmlNode xn = xmldoc.SelectSingleNode(node);
                // Empty element and empty attribute together change nothing, but the document is
                // still saved. A null element or attribute throws.
                if (element.Equals(""))
                {
                    if (!attribute.Equals(""))
                    {
                        XmlElement er = (XmlElement)xn;
                        er.SetAttribute(attribute, value);
                    }
                }
                else
                {
                    XmlElement xe = xmldoc.CreateElement(element);
                    if (attribute.Equals(""))
                        xe.InnerText = value;
                    else
                        xe.SetAttribute(attribute, value);
                    xn.AppendChild(xe);
                }
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public void Insert(string node, string element, string[][] strList)//插入用（节点名，节点，属性，属性值，属性……）
        {
            try
            {
                // The new element is built in full and appended only after all pairs are applied,
                // then saved once.
                XmlNode xn = xmldoc.SelectSingleNode(node);
                XmlElement xe = xmldoc.CreateElement(element);
                string attribute = "";
                string value = "";
                // Each inner array is read as name then value: the first entry sets attribute and
                // later entries overwrite value, so the last one wins. An inner array with no
                // entries reapplies the previous pair.
                for (int i = 0; i < strList.Length; i++)
                {
                    for (int j = 0; j < strList[i].Length; j++)
                    {
                        if (j == 0)
                            attribute = strList[i][j];
                        else
                            value = strList[i][j];
                    }

                    // An empty name sets the text: {{"id","7"},{"","text"}} gives <element
                    // id="7">text</element>. attribute and value carry over between pairs, so a
                    // later {"code"} after {"id","7"} sets code="7".
                    if (attribute.Equals(""))
                        xe.InnerText = value;
                    else
                        xe.SetAttribute(attribute, value);
                }
                xn.AppendChild(xe);
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary> 
        /// 更新xml節點的值 
        /// </summary> 
        /// <param name="node">要更新的節點</param> 
        /// <param name="value">要更新的值</param> 
        public void UpdateNode(string node, string value)
        {
            try
            {
                // Setting InnerText replaces all children of the node with one text node, so
                // nested elements are lost.
                XmlNode xn = xmldoc.SelectSingleNode(node);
                xn.InnerText = value;
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 更新指定節點的值
        /// </summary>
        /// <param name="ParentNode">父節點</param>
        /// <param name="NodeName">子節點名稱</param>
        /// <param name="Value">要更新的值</param>
        public void UpdateNode(XmlNode ParentNode, string NodeName, string Value)
        {
            try
            {
                // A missing child gives null here, and the assignment throws.
                XmlNode Node = GetNodeByName(ParentNode,NodeName);
                Node.InnerText = Value;
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        
        }

        /// <summary> 
        /// 更新xml節點屬性的值 
        /// </summary> 
        /// <param name="node">要更新的節點</param> 
        /// <param name="attribute">屬性</param> 
        /// <param name="value">要更新的值</param>
        public void UpdateAttribute(string node, string attribute, string value)
        {
            try
            {
                // The cast assumes the path selects an element; an empty attribute name sets the
                // text and replaces any child elements.
                XmlNode xn = xmldoc.SelectSingleNode(node);
                XmlElement xe = (XmlElement)xn;
                if (attribute.Equals(""))
                    xe.InnerText = value;
                else
                    xe.SetAttribute(attribute, value);
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 更新節點屬性的值
        /// </summary>
        /// <param name="Node">指定的節點</param>
        /// <param name="Attribute">指定的屬性名稱</param>
        /// <param name="Value">要改變後的值</param>
        public void UpdateAttribute(XmlNode Node, string Attribute, string Value)
        {
            try
            {
                // Memory only, no Save; a missing attribute gives null from the indexer and the
                // assignment throws.
                Node.Attributes[Attribute].InnerText = Value;   
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary> 
        /// 删除xml節點 
        /// </summary> 
        /// <param name="node">要刪除的节点</param> 
        public void DeleteNode(string node)
        {
            try
            {
                // The node is removed from its own parent; a path that matches nothing, or selects
                // the document element's parent, throws here.
                XmlNode xn = xmldoc.SelectSingleNode(node);
                xn.ParentNode.RemoveChild(xn);
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 刪除指定的節點
        /// </summary>
        /// <param name="ParentNode">父節點</param>
        /// <param name="Node">要刪除的節點名</param>
        public void DeleteNode(XmlNode ParentNode, string Node)
        {
            try
            {
                // Only the first child with that name is removed, and nothing is saved; when no
                // child matches, RemoveChild gets null and throws.
                XmlNode xn = GetNodeByName(ParentNode, Node);
                ParentNode.RemoveChild(xn);  
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary> 
        /// 刪除xml節點的屬性 
        /// </summary> 
        /// <param name="node">節點</param> 
        /// <param name="attribute">屬性 為空則刪除節點</param> 
        public void DeleteAttribute(string node, string attribute)
        {
            try
            {
                XmlNode xn = xmldoc.SelectSingleNode(node);
                XmlElement xe = (XmlElement)xn;
                // An empty attribute name removes the whole node instead of one attribute.
                if (attribute.Equals("")) xn.ParentNode.RemoveChild(xn); else xe.RemoveAttribute(attribute);
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        #region private method 

        /// <summary> 
        /// 創建並加載XMLDocument對象，獲得xml文檔根節點 
        /// </summary> 
        /// <returns>xmldoc</returns> 
        private XmlDocument XMLLoad()
        {
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                // A missing file gives an empty document with rootNode left null, so no error
                // appears until a method needs the root or a node.
                if (File.Exists(xmlPath))
                {
                    xmldoc.Load(xmlPath);
                    rootNode = xmldoc.DocumentElement;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return xmldoc;
        }

        private XmlDocument XMLLoadStr(string XmlStr)
        {
            XmlDocument xmldoc = new XmlDocument();
            try
            {
                    // Parsing failures come back as a plain Exception; rootNode is set only after
                    // a successful parse.
                    xmldoc.LoadXml(XmlStr);
                    rootNode = xmldoc.DocumentElement;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return xmldoc;
        }

        /// <summary>
        /// 判斷傳進來的string是相對路徑還是絕對路徑
        /// </summary>
        /// <param name="strPath"></param>
        /// <returns></returns>
        private string GetXmlFullPath(string strPath)
        {
            // IndexOf > 0 requires the colon after the first character, so a drive path qualifies
            // and a path without a colon returns null.
            if (strPath.IndexOf(":") > 0)
            {
                return strPath;
            }
            else
            {
                return null;
            }
        }

        #endregion
    }
}
