/*
 * Tests for DLLHelper: loading assemblies compiled on the fly and making instances from them,
 * evaluating an arithmetic expression, and deep copying objects. Compile writes a one-class
 * assembly to the temp folder with CSharpCodeProvider. Both load methods are then checked through
 * CreateInstance, by assembly name and type name.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Xunit;
using dalveLix.CommonLibs;
using dalveLix.CommonLibs.DBVariable;

public class DLLHelperTests
{
    /// <summary>
    /// Holder has a static list, an array and a list, so the copy can be checked for each: the
    /// array must be a new object with equal items, the list must have equal items, and the static
    /// list must stay the same object.
    /// </summary>
    public class Holder { public static List<int> Shared = new List<int>(); public int[] Numbers; public List<string> Names = new List<string>(); }

    static string Compile(string name)
    {
        string path = Path.Combine(Path.GetTempPath(), name + ".dll");
        CompilerParameters cp = new CompilerParameters { OutputAssembly = path };
        // The namespace matches the file name, so the assembly's simple name and the namespace are
        // the same text given to CreateInstance.
        CompilerResults cr = new CSharpCodeProvider().CompileAssemblyFromSource(cp, "namespace " + name + " { public class Plugin { } }");
        Assert.False(cr.Errors.HasErrors);
        return path;
    }

    [Fact]
    public void DllsLoadFromTheirPathAndMakeClasses()
    {
        // XML serialization leaves a generated assembly loaded, whose Location can't be read.
        Xml_Serializer.serialize_to_xml(Path.Combine(Path.GetTempPath(), "plugin.xml"), new DBVariable());
        DLLHelper.ImportDLL(Compile("PluginA"));
        Assert.Equal("PluginA.Plugin", DLLHelper.CreateInstance("PluginA", "PluginA.Plugin").GetType().FullName);
        DLLHelper.ImportDLL2(Compile("PluginB"));
        Assert.Equal("PluginB.Plugin", DLLHelper.CreateInstance("PluginB", "PluginB.Plugin").GetType().FullName);
    }

    [Fact]
    public void ExpressionsAreEvaluatedOrGiveTheCompilerMessage()
    {
        // The result is compared with the int 7, so it must come back boxed as an int, not as a
        // string or double.
        Assert.Equal(7, DLLHelper.GetValue("1 + 2 * 3"));
        Exception ex = Assert.Throws<Exception>(() => DLLHelper.GetValue("1 +"));
        // A compile failure is wrapped in a plain Exception whose message starts with the fixed
        // prefix and carries compiler text after it.
        Assert.StartsWith("编译错误:", ex.Message);
        Assert.True(ex.Message.Length > "编译错误:".Length);
    }

    [Fact]
    public void DeepCopyMakesANewObjectWithTheSameValues()
    {
        DBVariable v = new DBVariable { Name = "speed", TAG = "DB1.W2", StartByte = 2, Length = 4, Value = 12 };
        DBVariable copy = DLLHelper.DeepCopy(v);
        Assert.NotSame(v, copy);
        // Strings and ints are compared by value after the copy.
        Assert.Equal(new object[] { "speed", "DB1.W2", 2, 4, 12 }, new object[] { copy.Name, copy.TAG, copy.StartByte, copy.Length, copy.Value });

        List<int> shared = Holder.Shared;
        Holder h = new Holder { Numbers = new[] { 1, 2 }, Names = new List<string> { "a" } };
        Holder hcopy = DLLHelper.DeepCopy(h);
        Assert.NotSame(h.Numbers, hcopy.Numbers);
        Assert.Equal(new[] { 1, 2 }, hcopy.Numbers);
        Assert.Equal(new[] { "a" }, hcopy.Names);
        // The static list is read before and after copying, and the same reference shows the copy
        // leaves static fields alone.
        Assert.Same(shared, Holder.Shared);
    }
}
