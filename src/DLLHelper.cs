/*
 * Loads assemblies into the current application domain, creates objects from them by name,
 * evaluates C# expressions by compiling them at run time, and deep-copies object graphs through
 * reflection. GetValue builds source text with GenerateCode, compiles it in memory and invokes the
 * generated method, so the class and method names in both must stay in step. ImportDLL or
 * ImportDLL2 must run before a type in a new DLL can be found by name. Wrapped errors keep only
 * their message.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.CodeDom;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace dalveLix.CommonLibs
{
    public class DLLHelper
    {
        //------------------------------------------------------------------------
        // 方法 : GetAssemblyPath
        // 目的 : 获取主程序根路径
        // 传参 : 无
        // 返回 : 路径
        // 备注 : 无
        public static string GetAssemblyPath()
        {
            string path = Assembly.GetExecutingAssembly().CodeBase;
            path = path.Substring(8, path.Length - 8);
            string[] parts = path.Split('/');
            string folder = "";
            // Every segment except the last one, the file name, is followed by a backslash, so the
            // example yields C:\app\bin\ with a trailing separator ready for a file name.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                folder = folder + parts[i] + @"\";
            }
            return folder;
        }

        //------------------------------------------------------------------------
        // 方法 : ImportDLL
        // 目的 : 引入dll
        // 传参 : DllPath, dll路径
        // 返回 : 无
        // 备注 : 无
        public static void ImportDLL(string DllPath)
        {
            try
            {
                var mAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly assembly in mAssemblies)
                {
                    // Because && short-circuits, Location is never read on assemblies whose name
                    // contains Microsoft.GeneratedCode. The path test is an exact, case-sensitive
                    // string comparison, so DllPath should be a full path in the form Location
                    // reports.
                    if (!assembly.FullName.Contains("Microsoft.GeneratedCode") && assembly.Location == DllPath)
                    {
                        return;
                    }
                }
                // LoadFrom uses the load-from context, where dependencies beside the DLL can be
                // resolved.
                Assembly.LoadFrom(DllPath);
            }
            catch (Exception ex)
            {
                // Load failures surface as a plain Exception with only the message; the original
                // type and stack trace are lost.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Same duplicate check as ImportDLL, with a different loading call.
        /// </summary>
        public static void ImportDLL2(string DllPath)
        {
            try
            {
                var mAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly assembly in mAssemblies)
                {
                    if (!assembly.FullName.Contains("Microsoft.GeneratedCode"))
                    {
                        if (assembly.Location == DllPath)
                        {
                            return;
                        }
                    }
                }
                // LoadFile loads exactly this file outside the load-from context and requires an
                // absolute path.
                Assembly.LoadFile(DllPath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        //------------------------------------------------------------------------
        // 方法 : CreateInstance
        // 目的 : 创建类
        // 传参 : NameSpaceStr, 命名空间；ClassStr, 类
        // 返回 : 创建的对象
        // 备注 : 无
        public static object CreateInstance(string NameSpaceStr, string ClassStr)
        {
            try
            {
                // The first argument goes to Assembly.Load, so it must be an assembly name the
                // loader can resolve, not a file path.
                Assembly myAssembly = Assembly.Load(NameSpaceStr);
                // GetType needs the namespace-qualified type name. An unknown name gives null, the
                // next line then throws, and the error surfaces as a plain Exception.
                Type t = myAssembly.GetType(ClassStr);    //获取type
                // The type needs a public parameterless constructor.
                return Activator.CreateInstance(t);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        //------------------------------------------------------------------------
        // 方法 : GetValue
        // 目的 : 执行表达式
        // 传参 : Expression, 表达式
        // 返回 : 结果
        // 备注 : 无
        public static object GetValue(string Expression)
        {
            CSharpCodeProvider provider = new CSharpCodeProvider();
            ICodeCompiler compiler = provider.CreateCompiler();      //创建编译器
            CompilerParameters cp = new CompilerParameters();

            // Only System.dll is referenced, so the expression can use types from it and the core
            // library, such as Math.Max(2, 3).
            cp.ReferencedAssemblies.Add("System.dll");
            cp.GenerateExecutable = false;
            // Each call compiles and loads a new in-memory assembly.
            cp.GenerateInMemory = true;
            CompilerResults cr = compiler.CompileAssemblyFromSource(cp, GenerateCode(Expression));
            if (cr.Errors.HasErrors)
            {
                // Only the first compiler error is reported.
                throw new Exception("编译错误:" + cr.Errors[0].ErrorText);
            }

            Assembly a = cr.CompiledAssembly;
            // The name CommonLibs.Eval and the method GetValue must match the text built by
            // GenerateCode; for "1 + 2" the call returns a boxed int 3.
            object o = a.CreateInstance("CommonLibs.Eval");
            Type t = o.GetType();
            MethodInfo mi = t.GetMethod("GetValue");
            return mi.Invoke(o, null);
        }

        //------------------------------------------------------------------------
        // 方法 : GenerateCode
        // 目的 : 生成表达式代码
        // 传参 : Expression, 表达式
        // 返回 : 结果
        // 备注 : 无
        private static string GenerateCode(string Expression)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("using System;");
            sb.Append(Environment.NewLine);
            sb.Append("namespace CommonLibs");
            sb.Append(Environment.NewLine);
            sb.Append("{");
            sb.Append(Environment.NewLine);
            sb.Append("    public class Eval");
            sb.Append(Environment.NewLine);
            sb.Append("    {");
            sb.Append(Environment.NewLine);
            sb.Append("        public object GetValue()");
            sb.Append(Environment.NewLine);
            sb.Append("        {");
            sb.Append(Environment.NewLine);
            // Expression is inserted verbatim as the operand of return, so it must be a single C#
            // expression convertible to object.
            sb.Append("             return " + Expression + " ;");    //最后组合出来的代码
            sb.Append(Environment.NewLine);
            sb.Append("        }");
            sb.Append(Environment.NewLine);
            sb.Append("    }");
            sb.Append(Environment.NewLine);
            sb.Append("}");
            return sb.ToString();
        }

        //------------------------------------------------------------------------
        // 方法 : DeepCopy
        // 目的 : 深拷贝
        // 传参 : obj, 要拷贝的类型
        // 返回 : 结果
        // 备注 : 无
        public static T DeepCopy<T>(T obj)
        {
            // Null, strings and value types are returned unchanged, so reference-type fields
            // inside a struct stay shared with the original.
            if (obj == null || obj is string || obj.GetType().IsValueType) return obj;
            if (obj is Array)
            {
                // Clone gives a shallow copy with the same element type, and each element is then
                // replaced by its own deep copy. Indexing with a single int limits this to
                // one-dimensional arrays.
                Array array = (Array)(obj as Array).Clone();
                for (int i = 0; i < array.Length; i++) array.SetValue(DeepCopy(array.GetValue(i)), i);
                return (T)(object)array;
            }
            // The runtime type needs a public parameterless constructor; otherwise the exception
            // propagates.
            object retval = Activator.CreateInstance(obj.GetType());
            // Includes private fields of the runtime type, but not private fields declared in base
            // classes; those keep whatever the constructor set.
            FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                // A field that cannot be read or set is skipped silently and keeps its constructor
                // value. No record of visited objects is kept, so shared references become
                // separate copies and the input graph must be acyclic.
                try { field.SetValue(retval, DeepCopy(field.GetValue(obj))); }
                catch { }
            }
            return (T)retval;
        }

    }
}
