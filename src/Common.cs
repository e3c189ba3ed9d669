/*
 * Provides stateless helpers that move values between integers, byte buffers and strings, stamp
 * the current time, test input against regular expressions, and map short type keywords to runtime
 * types and default values. Int2ByteArray and Bytes2Int form a big-endian pair for a given byte
 * width on a little-endian host. Bytes2String expects two header bytes before the text.
 * GetTypeByString and InitObjectByType share one keyword vocabulary: the first yields a Type and
 * the second a starting value. Keywords for external types go through NewType, which only sees
 * assemblies already loaded into the current domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace dalveLix.CommonLibs
{
    public static class Common
    {
        /// <summary>
        /// Anchored pattern: the whole input must start with a letter, '$' or '_' and go on with
        /// letters, digits or '_' only, so "_a1" passes while "1a" and "a-b" fail.
        /// </summary>
        static public string StringLegalCheckRule = "^[a-zA-Z\\$_][a-zA-Z\\d_]*$";
        /// <summary>
        /// Unanchored, so with CheckInputIsLegal it succeeds when any letter, digit or '_' appears
        /// anywhere; "a-b" and "!x" both pass, and only input without such a character, such as ""
        /// or "--", fails.
        /// </summary>
        static public string NoStringLegalCheckRule = "[a-z0-9A-Z_]+";

        //------------------------------------------------------------------------
        // 方法 : Int2ByteArray
        // 目的 : 将整形数据按指定格式转换成二进制数组
        // 传参 : Input, 输入的整数
        //        size,  目标转换格式
        // 返回 : 转换后的数组
        // 备注 : 无
        public static Byte[] Int2ByteArray(int Input, int size)
        {
            // GetBytes yields 4 bytes, least significant first on a little-endian host, e.g. 258
            // gives 02 01 00 00.
            Byte[] OutputByte = BitConverter.GetBytes(Input);

            List<Byte> listByte = new List<byte>();

            //长度如果小于size
            if (OutputByte.Length < size)
            {
                listByte = OutputByte.ToList();
                // When size exceeds 4, zeros are appended on the high-order side. After padding
                // the length equals size, so the next block also runs but removes nothing.
                for (int i = 0; i < (size - OutputByte.Length); i++)
                {
                    listByte.Add(0x00);
                }
                OutputByte = listByte.ToArray();
            }

            //长度如果大于等于size
            if (OutputByte.Length >= size)
            {
                listByte = OutputByte.ToList();
                // Drops the highest-order bytes from the end until size remain, so values that do
                // not fit are truncated. Size 0 leaves an empty array, and a negative size makes
                // RemoveAt throw.
                for (int i = 0; i < (OutputByte.Length - size); i++)
                {
                    listByte.RemoveAt(OutputByte.Length - 1 - i);
                }
            }
            OutputByte = listByte.ToArray();
            // Reversal turns the little-endian bytes into big-endian order: 258 with size 2 gives
            // 01 02, and with size 6 gives 00 00 00 00 01 02.
            Array.Reverse(OutputByte);
            return OutputByte;
        }

        //------------------------------------------------------------------------
        // 方法 : String2Bytes
        // 目的 : 将字符串转换成二进制数组
        // 传参 : Input, 输入的字符串
        // 返回 : 转换后的数组
        // 备注 : 无
        public static Byte[] String2Bytes(string Input)
        {
            // Encoding.Default is the platform default encoding, so the same string can give
            // different bytes on different systems; no header or length prefix is added.
            return Encoding.Default.GetBytes(Input);
        }

        //------------------------------------------------------------------------
        // 方法 : Bytes2String
        // 目的 : 将二进制数组转换成字符串
        // 传参 : Input, 输入的二进制数据组
        // 返回 : 转换后的字符串
        // 备注 : 无
        public static string Bytes2String(Byte[] Input)
        {
            // Inputs of two bytes or fewer decode to an empty string. A String2Bytes result passed
            // straight in loses its first two bytes unless a header is prepended.
            Input = Input.Skip(2).ToArray();    //去前面2个字节
            return Encoding.Default.GetString(Input).Trim();
        }

        //------------------------------------------------------------------------
        // 方法 : Bytes2Int
        // 目的 : 将二进制数组转换成整形数据
        // 传参 : Input, 输入的二进制数据数组
        // 返回 : 转换后的整形数据
        // 备注 : 无
        public static int Bytes2Int(Byte[] Input, int size)
        {
            int OutPut = 0;
            // A single byte is read as unsigned, giving 0 to 255 with no reordering.
            if (size == 1)
            {
                OutPut = Input[0];
            }
            else
            {
                //取size个字节的低4字节，不足4字节时前面补0
                Byte[] bytfour = new Byte[4].Concat(Input.Take(size)).Skip(size).ToArray<byte>();
                // bytfour holds the last four of four zero bytes followed by the first size input
                // bytes. For size 2 and input 01 02 it is 00 00 01 02, reversed to 02 01 00 00 and
                // read as 258. Above size 4 the high-order bytes are dropped, and at size 4 a set
                // top bit gives a negative result. Input shorter than size leaves fewer than four
                // bytes, so ToInt32 throws.
                Array.Reverse(bytfour);
                OutPut = BitConverter.ToInt32(bytfour, 0);
            }
            return OutPut;
        }

        //------------------------------------------------------------------------
        // 方法 : GetCurrentTime
        // 目的 : 获取当前时间
        // 传参 : 无
        // 返回 : 当前时间
        // 备注 : 无
        public static string GetCurrentTime()
        {
            // Every part comes from this single read, so the stamp cannot mix two seconds. The
            // layout is yyyyMMdd_HHmmss in local 24-hour time, 15 characters for a four-digit
            // year.
            DateTime time = DateTime.Now;
            string year = time.Year.ToString("d4");   //返回格式化为4位数的字符串
            string month = time.Month.ToString("d2");
            string day = time.Day.ToString("d2");
            string hour = time.Hour.ToString("d2");
            string minute = time.Minute.ToString("d2");
            string second = time.Second.ToString("d2");
            return year + month + day + "_" + hour + minute + second;
        }

        //------------------------------------------------------------------------
        // 方法 : CheckInputIsLegal
        // 目的 : 检查输入字符串是否合法
        // 传参 : Input, 输入的字符串；Rule, 规则
        // 返回 : 是否合法
        // 备注 : 无
        public static bool CheckInputIsLegal(string Input, string Rule)
        {
            try
            {
                // The pattern is compiled on every call. Match searches anywhere in Input, so a
                // rule needs ^ and $ to constrain the whole string.
                Regex regex = new Regex(Rule);
                Match match = regex.Match(Input);
                return match.Success;
            }
            catch (Exception ex)
            {
                // An invalid pattern or a null argument is rethrown as a plain Exception carrying
                // only the message, so callers lose the specific exception type and the original
                // stack trace.
                throw new Exception(ex.Message);
            }
        }

        //------------------------------------------------------------------------
        // 方法 : NewType
        // 目的 : 根据类型名称创建type
        // 传参 : TypeName, 类型名称
        // 返回 : type
        // 备注 : 无
        public static Type NewType(string typeName)
        {
            Type type = null;
            // Only assemblies already loaded into the current domain are searched, so a type from
            // a separate DLL must be loaded first, for example through DLLHelper.ImportDLL.
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            int n = asms.Length;
            for (int i = 0; i < n; i++)
            {
                // The first pass matches the namespace-qualified full name, taking the first
                // loaded assembly that defines it.
                type = asms[i].GetType(typeName);
                if (type != null)
                    return type;
            }
            // The fallback pass compares the simple type name case-sensitively. When several
            // namespaces share that name, the first type found wins, and exceptions from GetTypes
            // propagate.
            for (int i = 0; i < n; i++)
            {
                Type[] types = asms[i].GetTypes();
                for (int j = 0, m = types.Length; j < m; j++)
                {
                    if (types[j].Name.Equals(typeName))
                        return types[j];
                }
            }
            // Null here, since neither pass found a match.
            return type;
        }

        //------------------------------------------------------------------------
        // 方法 : GetTypeByString
        // 目的 : string转换到type
        // 传参 : typestr, string类型的type
        // 返回 : type
        // 备注 : 无
        public static Type GetTypeByString(string typestr)
        {
            // Keys are lowercased, so "Int" and "INT" both match; a null typestr throws
            // NullReferenceException. The built-in cases pass throwOnError and ignoreCase as true.
            switch (typestr.ToLower())
            {
                case "bool":
                    return Type.GetType("System.Boolean", true, true);
                case "byte":
                    return Type.GetType("System.Byte", true, true);
                case "sbyte":
                    return Type.GetType("System.SByte", true, true);
                case "char":
                    return Type.GetType("System.Char", true, true);
                case "decimal":
                    return Type.GetType("System.Decimal", true, true);
                case "double":
                    return Type.GetType("System.Double", true, true);
                case "float":
                    return Type.GetType("System.Single", true, true);
                case "int":
                    return Type.GetType("System.Int32", true, true);
                case "uint":
                    return Type.GetType("System.UInt32", true, true);
                case "long":
                    return Type.GetType("System.Int64", true, true);
                case "ulong":
                    return Type.GetType("System.UInt64", true, true);
                case "object":
                    return Type.GetType("System.Object", true, true);
                case "short":
                    return Type.GetType("System.Int16", true, true);
                case "ushort":
                    return Type.GetType("System.UInt16", true, true);
                case "string":
                    return Type.GetType("System.String", true, true);
                case "date":
                case "datetime":
                    return Type.GetType("System.DateTime", true, true);
                case "guid":
                    return Type.GetType("System.Guid", true, true);
                case "hobject":
                    // External types resolve through NewType, which returns null instead of
                    // throwing when their assembly is not loaded.
                    return NewType("HalconDotNet.HObject");
                case "htuple":
                    return NewType("HalconDotNet.HTuple");
                case "roi":
                    return NewType("ViewWindow.Model.ROI");
                case "coordinate":
                    return NewType("LTVisionEngine.Coordinate");
                case "arrayofdouble":
                    // All four array keywords give System.Array, not the element type;
                    // InitObjectByType supplies the concrete array.
                    return Type.GetType("System.Array", true, true);
                case "arrayofint":
                    return Type.GetType("System.Array", true, true);
                case "arrayofstring":
                    return Type.GetType("System.Array", true, true);
                case "arrayofobject":
                    return Type.GetType("System.Array", true, true);
                default:
                    // Any other name goes to Type.GetType, which throws when it is not found. A
                    // name without an assembly qualifier is only looked up in the calling assembly
                    // and the core library.
                    return Type.GetType(typestr, true, true);
            }
        }

        //------------------------------------------------------------------------
        // 方法 : InitObjectByType
        // 目的 : 根据类型初始化object
        // 传参 : TypeStr, 类型字符串
        // 返回 : object
        // 备注 : 无
        public static object InitObjectByType(string TypeStr)
        {
            try
            {
                // Each value has the type GetTypeByString returns for the same key, with two
                // exceptions: date and datetime yield an empty string rather than a DateTime, and
                // object, hobject, htuple and roi yield null.
                switch (TypeStr.ToLower())
                {
                    case "bool":
                        return false;
                    case "byte":
                        return (byte)0;
                    case "sbyte":
                        return (sbyte)0;
                    case "char":
                        // The digit character '0' is returned, not the null character.
                        return '0';
                    case "decimal":
                        return 0m;
                    case "double":
                        return 0.0;
                    case "float":
                        return 0f;
                    case "int":
                        return 0;
                    case "uint":
                        return 0u;
                    case "long":
                        return 0L;
                    case "ulong":
                        return 0UL;
                    case "object":
                        return null;
                    case "short":
                        return (short)0;
                    case "ushort":
                        return (ushort)0;
                    case "string":
                        return string.Empty;
                    case "date":
                    case "datetime":
                        return string.Empty;
                    case "hobject":
                        return null;
                    case "htuple":
                        return null;
                    case "roi":
                        return null;
                    // Zero-length arrays of the element type; each is also a System.Array,
                    // matching GetTypeByString.
                    case "arrayofdouble":
                        return new double[0];
                    case "arrayofint":
                        return new int[0];
                    case "arrayofstring":
                        return new string[0];
                    case "arrayofobject":
                        return new object[0];
                    default:
                        // Unknown keys, coordinate among them, yield null rather than throwing.
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Only a null TypeStr can reach here, and it is rethrown as a plain Exception with
                // its message.
                throw new Exception(ex.Message);
            }
        }

    }
}
