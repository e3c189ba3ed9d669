using System;
using System.Xml.Serialization;

namespace dalveLix.CommonLibs.DBVariable
{
    /// <summary>
    /// XmlSerializer needs the public parameterless constructor and public read-write properties;
    /// the Serializable attribute plays no part in XML serialization.
    /// </summary>
    [Serializable()]
    public class DBVariable
    {

        /// <summary>
        /// 变量名
        /// </summary>
        private string name = string.Empty;
        /// <summary>
        /// 变量名
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// 创建时间
        /// </summary>
        private string createTime = string.Empty;

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime
        {
            get { return createTime; }
            set { createTime = value; }
        }

        /// <summary>
        /// TAG
        /// </summary>
        private string address = "";
        /// <summary>
        /// TAG
        /// </summary>
        public string TAG
        {
            // The TAG property keeps its value in the address field; the XML element is named
            // after the property, TAG.
            get { return address; }
            set { address = value; }
        }

        /// <summary>
        /// 起始字节
        /// </summary>
        private int startByte = 0;
        /// <summary>
        /// 起始字节
        /// </summary>
        public int StartByte
        {
            get { return startByte; }
            set { startByte = value; }
        }

        /// <summary>
        /// 起始位
        /// </summary>
        private int startBit = 0;
        /// <summary>
        /// 起始位
        /// </summary>
        public int StartBit
        {
            get { return startBit; }
            set { startBit = value; }
        }

        /// <summary>
        /// 数据长度
        /// </summary>
        private int length = 0;
        /// <summary>
        /// 数据长度
        /// </summary>
        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        /// <summary>
        /// 数据类型
        /// </summary>
        private string varType = "int";
        /// <summary>
        /// 数据类型     
        /// </summary>
        public string VarType
        {
            get { return varType; }
            set { varType = value; }
        }

        /// <summary>
        /// 变量值
        /// </summary>
        private object value = null;

        /// <summary>
        /// 变量值
        /// </summary> 
        public object Value
        {
            // Because the type is object, XmlSerializer can only write Value when it holds a type
            // it knows, such as a primitive or string; other runtime types make serialization fail
            // unless the serializer is told about them.
            get { return value; }
            set { this.value = value; }
        }

    }
}
