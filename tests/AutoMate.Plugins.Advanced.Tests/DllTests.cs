/*
 * Compiles a small managed library, store.dll, for each test instance and drives
 * DLL.ExecuteFunction against it, with argument lists built by Call. The tests cover primitive,
 * enum, array and object arguments, results read back into variables or structures, loading a
 * library once with its dependencies taken from its own folder, a native call into the C math
 * library, and the messages for a missing file or method. Results are checked as "name = value"
 * lines returned by RunProgram.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    /// <summary>DLL.ExecuteFunction makes an AppDomain for each call, so these tasks run in RunTask.</summary>
    public class DllTests
    {
        private readonly TaskRunner runner = new TaskRunner();
        private readonly string dll;

        public DllTests()
        {
            // Each Shop method serves one case: Copies counts loaded assemblies named store so a
            // second load would show, Split returns Orders whose Codes lists differ in length, and
            // Join is static and takes an enum.
            dll = runner.CompileDll("store.dll", @"using System.Collections.Generic; namespace Store {
                public enum Color { Red, Green }
                public class Order { public string Sku { get; set; } public int Qty { get; set; }
                    public System.Collections.Generic.IList<int> Codes { get; set; } public int Total { get { return Qty * 2; } } }
                public class Shop {
                    public int Copies(Color c) { int n = 0; foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies()) if (a.GetName().Name == ""store"") n++; return n; }
                    public int Add(int a, int b) { return a + b; }
                    public Order Double(Order o) { return new Order { Sku = o.Sku, Qty = o.Qty * 2 }; }
                    public Order[] Split(string s, int n) { return new[] { new Order { Sku = s, Codes = new List<int> { n, n + 1, n + 2 } }, new Order { Sku = s + ""2"", Codes = new List<int> { n * 2 } } }; }
                    public static string Join(int[] values, Color color) { return string.Join("","", values) + "":"" + color; }
                } }");
        }

        /// <summary>
        /// Each argument is "type value" split on spaces and only the first two parts are used, so
        /// a value must not hold a space; result is inserted as is, as the attribute naming the
        /// output. For example "Int32 2" becomes ArgType='Int32' ArgValue='2'.
        /// </summary>
        private string Call(string method, string returnType, string result, params string[] arguments)
        {
            return $"<DLL.ExecuteFunction DllPath='{dll}' Type='Store.Shop' MethodName='{method}' ReturnType='{returnType}' {result}>"
                + string.Concat(arguments.Select(a => a.Split(' ')).Select(a => $"<Argument ArgType='{a[0]}' ArgValue='{a[1]}'/>")) + "</DLL.ExecuteFunction>";
        }

        [Fact]
        public void ExecuteFunctionCallsAManagedMethodWithPrimitives()
        {
            // 2 + 3 comes back as the line "R = 5".
            Assert.Contains("R = 5", runner.RunProgram(Call("Add", "Int32", "ResultVariable='R'", "Int32 2", "Int32 3")));
        }

        [Fact]
        public void ExecuteFunctionPassesAStructureAsAnObjectAndReturnsOneOrAnArrayOfThemIntoStructures()
        {
            // Type.Derived makes the library's types known so Type.CreateObject can build a
            // Store.Order in O; the second Double takes structure R as its argument, so Qty 4
            // becomes 8 and then 16.
            string[] output = runner.RunProgram($@"<Type.Derived Define='Dll' DllPath='{dll}'/>
                <Type.CreateObject TypeName='Store.Order' ResultStructure='O'><Property Name='O.Sku' Value='x1'/><Property Name='O.Qty' Value='4'/></Type.CreateObject>"
                + Call("Double", "Store.Order", "ResultStructure='R'", "Store.Order O") + Call("Double", "Store.Order", "ResultStructure='R2'", "Store.Order R")
                + Call("Split", "Store.Order[]", "ResultStructure='B'", "String bin", "Int32 5"));

            Assert.Contains("R.Sku = x1", output);
            Assert.Contains("R.Qty = 8", output);
            Assert.Contains("R2.Qty = 16", output);
            // Each element is the record B(i) itself, its array sized from the size kept under B.Codes.
            Assert.Contains("B(1).Sku = bin2", output);
            // Split("bin", 5) gives the first Order Codes 5, 6, 7 and the second Codes 10;
            // elements of B count from 0 while Codes counts from 1, so B(0).Codes(3) is 7 and
            // B(1).Codes(1) is 10.
            Assert.Contains("B(0).Codes(3) = 7", output);
            Assert.Contains("B(1).Codes(1) = 10", output);
            // Elements are not wrapped in a further level of indexing.
            Assert.DoesNotContain(output, line => line.StartsWith("B(0)(0)"));
        }

        [Fact]
        public void ExecuteFunctionLoadsADllOnceAndResolvesItsDependenciesBesideIt()
        {
            // Folders x and y each get a dep.dll returning the folder's name and a named.dll built
            // against it, so both hold a type called Named.
            string[] dlls = new[] { "x", "y" }.Select(folder =>
            {
                Directory.CreateDirectory(Path.Combine(runner.Folder, folder));
                string dep = runner.CompileDll(folder + "/dep.dll", $"public static class Dep {{ public static string Name() {{ return \"{folder}\"; }} }}");
                return runner.CompileDll(folder + "/named.dll", "public enum Color { Red } public class Named { public string Hello(Color c) { return \"hi\"; } public string Name(Color c) { return Dep.Name(); } }", dep);
            }).ToArray();
            // Builds a call to one method of Named with the enum argument Red, storing the string
            // in a variable named after the method.
            string Named(string path, string method) => $"<DLL.ExecuteFunction DllPath='{path}' Type='Named' MethodName='{method}' ReturnType='String' ResultVariable='{method}'><Argument ArgType='Color' ArgValue='Red'/></DLL.ExecuteFunction>";

            // x/dep.dll is not loaded by Hello, so Name must find the dep.dll beside y/named.dll.
            string[] output = runner.RunProgram(Named(dlls[0], "Hello") + Named(dlls[1], "Name")
                + Call("Copies", "Int32", "ResultVariable='C1'", "Store.Color red") + Call("Copies", "Int32", "ResultVariable='C2'", "Store.Color red"));

            Assert.Contains("Name = y", output);
            // C2 = 1 shows the second Copies call still finds a single store assembly, so the
            // library was not loaded again; the enum value is given in lower case.
            Assert.Contains("C2 = 1", output);
        }

        [Fact]
        public void ExecuteFunctionPassesAPrimitiveArrayAndAnEnum()
        {
            // Values is filled out of order at indexes 3, 1 and 2; the joined 4,5,6 shows the
            // array goes over in index order from 1, and green maps to the member Green.
            string[] output = runner.RunProgram($@"<Type.Define CustomType='Holder'><Property Name='Values' Type='Int32[]'/></Type.Define>
                <Type.CreateObject TypeName='Holder' ResultStructure='H'>
                  <Property Name='H.Values(3)' Value='6'/><Property Name='H.Values(1)' Value='4'/><Property Name='H.Values(2)' Value='5'/>
                </Type.CreateObject>"
                + Call("Join", "String", "ResultVariable='R'", "Int32[] H.Values", "Store.Color green"));

            Assert.Contains("R = 4,5,6:Green", output);
        }

        [Fact]
        public void ExecuteFunctionCallsANativeFunctionOfTheCLibrary()
        {
            // Takes the first libm.so.6 under the usual library folders; First throws if there is
            // none, so this needs a Linux system.
            string libm = new[] { "/lib", "/usr/lib", "/lib64", "/usr/lib64" }.Where(Directory.Exists)
                .SelectMany(d => Directory.EnumerateFiles(d, "libm.so.6", SearchOption.AllDirectories)).First();

            // With no Type given the call goes to the native function pow, and 2 to the power 10
            // gives 1024.
            string[] output = runner.RunProgram($@"<DLL.ExecuteFunction DllPath='{libm}' MethodName='pow' ReturnType='Double' ResultVariable='R'>
                <Argument ArgType='Double' ArgValue='2'/><Argument ArgType='Double' ArgValue='10'/></DLL.ExecuteFunction>");

            Assert.Contains("R = 1024", output);
        }

        [Fact]
        public void ExecuteFunctionOfAMissingDllOrMethodFails()
        {
            // The missing file is reported by path; the second call names a method Shop lacks.
            Assert.Contains("The task failed: The file /no/such.dll does not exist.", runner.RunProgram("<DLL.ExecuteFunction DllPath='/no/such.dll' Type='Store.Shop' MethodName='Add'/>"));
            Assert.Contains("The task failed: The method Triple was not found.", runner.RunProgram(Call("Triple", "Store.Order", "ResultStructure='R'")));
        }
    }
}
