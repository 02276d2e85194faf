/*
 * Checks the Type actions of the task service: defining custom types, making types from a compiled
 * DLL, creating structures of them, and turning structures into JSON and back. Each test builds
 * the XML of its steps, runs them through its own TaskRunner as a task file, and then either reads
 * the task's variables or checks the step error code the task failed with. Tests that need Person
 * put DefinePerson at the front of their steps, so the types are defined in the same task that
 * uses them.
 */
using System;
using System.Threading.Tasks;
using AutoMate.Plugins.Advanced.Actions;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    public class TypeTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test gets its own folder
        /// and its own TaskService.
        /// </summary>
        private readonly TaskRunner runner = new TaskRunner();

        /// <summary>
        /// Address is defined ahead of Person, whose Home property has Address as its type.
        /// Person's properties mix a primitive, a String array and a defined type, so one
        /// definition covers all three kinds.
        /// </summary>
        private const string DefinePerson = @"<Type.Define CustomType='Address'><Property Name='City' Type='String'/></Type.Define>
            <Type.Define CustomType='Person'>
              <Property Name='Name' Type='String'/><Property Name='Age' Type='Int32'/>
              <Property Name='Tags' Type='String[]'/><Property Name='Home' Type='Address'/>
            </Type.Define>";

        [Fact]
        public void DefineRegistersATypeWithPrimitiveArrayAndDefinedProperties()
        {
            var task = runner.RunOk(DefinePerson + "<Type.CreateObject TypeName='Person' ResultStructure='P'/>");

            // Primitive members that were never set read as "", even the Int32 Age.
            Assert.Equal("", task.Variables.Get("P.Name"));
            Assert.Equal("", task.Variables.Get("P.Age"));
            Assert.Equal("", task.Variables.Get("P.Home.City"));
            // Only existence is checked for the array member, not its value.
            Assert.True(task.Variables.Exists("P.Tags"));
        }

        [Fact]
        public void DefiningATypeTwiceFailsWithTypeAlreadyExist()
        {
            // Defining Person a second time in the same task fails, even though the new property
            // list differs.
            runner.RunFails(DefinePerson + "<Type.Define CustomType='Person'><Property Name='X' Type='String'/></Type.Define>", AdvancedErrors.TypeAlreadyExist);
        }

        [Fact]
        public void CreateObjectSetsTheValuesOfAStructure()
        {
            // P.Tags gets indices 3, 0, 2 and 10, so its size comes from the largest, 10. Q is an
            // array of two Person records, each with its own Tags.
            var task = runner.RunOk(DefinePerson + @"<Type.CreateObject TypeName='Person' ResultStructure='P'>
                <Property Name='P.Name' Value='Ada'/><Property Name='P.Home.City' Value='London'/>
                <Property Name='P.Tags(3)' Value=''/><Property Name='P.Tags(0)' Value='x'/><Property Name='P.Tags(2)' Value='z'/><Property Name='P.Tags(10)' Value='ten'/>
              </Type.CreateObject>
              <Type.CreateObject TypeName='Person' ResultStructure='Q' IsArray='true' Rows='2'>
                <Property Name='Q(0).Tags(2)' Value='a'/><Property Name='Q(1).Name' Value='Bo'/><Property Name='Q(1).Tags(1)' Value='b'/>
              </Type.CreateObject>");

            Assert.Equal("Ada", task.Variables.Get("P.Name"));
            Assert.Equal("London", task.Variables.Get("P.Home.City"));
            // Sizes are compared as numbers, so (10) wins over (3).
            Assert.Equal(10, runner.UpperBound(task, "P.Tags"));
            // Index 3 was set to '' only to size the array; index 2 still holds its own value.
            Assert.Equal("z", task.Variables.Get("P.Tags(2)"));
            Assert.Equal("ten", task.Variables.Get("P.Tags(10)"));
            // Each record's array member is sized from the size kept under Q.Tags.
            Assert.Equal("a", task.Variables.Get("Q(0).Tags(2)"));
            Assert.Equal("b", task.Variables.Get("Q(1).Tags(1)"));
            Assert.Equal("Bo", task.Variables.Get("Q(1).Name"));
        }

        [Fact]
        public void CreateObjectOfAnUndefinedTypeFails()
        {
            runner.RunFails("<Type.CreateObject TypeName='Nothing' ResultStructure='P'/>", AdvancedErrors.TypeNotDefine);
        }

        [Fact]
        public void DerivedMakesTheTypesOfADllSessionTypes()
        {
            // The class is compiled inside the namespace Shop, so the task refers to the type as
            // Shop.Item.
            string dll = runner.CompileDll("shop.dll", "namespace Shop { public class Item { public string Sku { get; set; } public int Count { get; set; } } }");

            var task = runner.RunOk($@"<Type.Derived Define='Dll' DllPath='{dll}'/>
                <Type.CreateObject TypeName='Shop.Item' ResultStructure='I'><Property Name='I.Count' Value='4'/></Type.CreateObject>");

            // The Int32 Count comes back as the text "4", and Sku, which was never set, reads as
            // "".
            Assert.Equal("4", task.Variables.Get("I.Count"));
            Assert.Equal("", task.Variables.Get("I.Sku"));
        }

        [Fact]
        public void DerivedFromAMissingDllFailsWithFileNotExist()
        {
            // Nothing exists at this path.
            runner.RunFails("<Type.Derived Define='Dll' DllPath='/no/such.dll'/>", AdvancedErrors.FileNotExist);
        }

        [Fact]
        public void JsonDeserializeMakesAStructureOfNestedObjectsAndArrays()
        {
            // Nested objects become sub-structures, arrays are indexed from zero with (n), and
            // objects inside arrays become records.
            var task = runner.RunOk(@"<Type.JsonDeserialize ResultStructure='S'
                JsonString='{""name"":""box"",""size"":{""w"":2,""h"":3},""tags"":[""a"",""b""],""items"":[{""sku"":""x1""},{""sku"":""x2""}]}'/>");

            Assert.Equal("box", task.Variables.Get("S.name"));
            // JSON numbers are read back as text, so h is "3".
            Assert.Equal("3", task.Variables.Get("S.size.h"));
            Assert.Equal("b", task.Variables.Get("S.tags(1)"));
            Assert.Equal("x2", task.Variables.Get("S.items(1).sku"));
        }

        [Fact]
        public void JsonDeserializeFillsAStructureOfTheNamedType()
        {
            // With TypeName given, the JSON keys match Person's property names, including the
            // nested Home.
            var task = runner.RunOk(DefinePerson + @"<Type.JsonDeserialize ResultStructure='P' TypeName='Person'
                JsonString='{""Name"":""Ada"",""Age"":36,""Tags"":[""x""],""Home"":{""City"":""London""}}'/>");

            Assert.Equal("Ada", task.Variables.Get("P.Name"));
            Assert.Equal("36", task.Variables.Get("P.Age"));
            Assert.Equal("x", task.Variables.Get("P.Tags(0)"));
            Assert.Equal("London", task.Variables.Get("P.Home.City"));
        }

        [Fact]
        public void JsonDeserializeMakesRecordsOfATopLevelArray()
        {
            // A top-level array turns S into an array of records, C(0) and C(1).
            var task = runner.RunOk(@"<Type.JsonDeserialize ResultStructure='C' JsonString='[{""city"":""Lima"",""n"":3},{""city"":""Quito"",""n"":9}]'/>");

            Assert.Equal("Lima", task.Variables.Get("C(0).city"));
            Assert.Equal("9", task.Variables.Get("C(1).n"));
        }

        [Fact]
        public void JsonDeserializeOfTextThatIsNotJsonFails()
        {
            // '{a b}' is not valid JSON; the error message must contain the text "Invalid JSON
            // string.".
            var task = runner.RunFails("<Type.JsonDeserialize ResultStructure='S' JsonString='{a b}'/>", AdvancedErrors.JsonDeserializeFailed);
            Assert.Contains("Invalid JSON string.", task.Error.Message);
        }

        [Fact]
        public void JsonDeserializeOfAnObjectNestedUnderItsOwnKeyFailsInsteadOfHanging()
        {
            // The step runs on a background task so a hang can't block the test run. The test
            // waits up to 30 seconds, then requires the JsonDeserializeFailed code.
            var run = Task.Run(() => runner.Run(@"<Type.JsonDeserialize ResultStructure='S' JsonString='{""node"":{""name"":""a"",""node"":{""name"":""b""}}}'/>"));

            Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "the step did not end");
            Assert.Equal(AdvancedErrors.JsonDeserializeFailed, Assert.IsType<ActivityException>(run.Result.Error).ErrorCode);
        }

        [Fact]
        public void JsonSerializeWritesAStructureAsJson()
        {
            // P.Tags(1) is set to '' so that Tags has an upper bound of 1, and Home is left unset.
            var task = runner.RunOk(DefinePerson + @"<Type.CreateObject TypeName='Person' ResultStructure='P'>
                <Property Name='P.Name' Value='Ada'/><Property Name='P.Age' Value='36'/><Property Name='P.Tags(1)' Value=''/><Property Name='P.Tags(0)' Value='x'/>
              </Type.CreateObject>
              <Type.JsonSerialize ResultStructure='P' TypeName='Person' JsonString='J'/>");

            // Only "x" appears in Tags, Age is written as the number 36, and the unset Home gives
            // a City of "".
            Assert.Equal(@"{""Name"":""Ada"",""Age"":36,""Tags"":[""x""],""Home"":{""City"":""""}}", task.Variables.Get("J"));
        }

        [Fact]
        public void JsonSerializeWritesAnArrayOfRecordsAndIndentsWhenAsked()
        {
            var task = runner.RunOk(DefinePerson + @"<Type.CreateObject TypeName='Address' ResultStructure='A' IsArray='true' Rows='2'>
                <Property Name='A(0).City' Value='Oslo'/><Property Name='A(1).City' Value='Rome'/>
              </Type.CreateObject>
              <Type.JsonSerialize ResultStructure='A' TypeName='Address' JsonString='J'/>
              <Type.JsonSerialize ResultStructure='A' TypeName='Address' JsonString='F' FormattedText='true'/>");

            // An array of records becomes a JSON array of objects.
            Assert.Equal(@"[{""City"":""Oslo""},{""City"":""Rome""}]", task.Variables.Get("J"));
            // FormattedText output uses CRLF line ends, one tab per level of nesting, and a tab
            // after each colon.
            Assert.Equal("[\r\n\t{\r\n\t\t\"City\":\t\"Oslo\"\r\n\t},\r\n\t{\r\n\t\t\"City\":\t\"Rome\"\r\n\t}\r\n]", task.Variables.Get("F"));
        }

        [Fact]
        public void JsonSerializeOfATypeHoldingItsOwnTypeEndsWhereTheStructureEndsAndSkipsReadOnlyProperties()
        {
            // Node holds a Node and a Node array of its own type, and Size is a read-only property
            // whose getter returns 1.
            string dll = runner.CompileDll("tree.dll", @"namespace Tree { public class Node {
                public string Name { get; set; } public Node Next { get; set; } public Node[] Children { get; set; }
                public int Size { get { return 1; } } } }");

            // The quoted function names give the text values "root" and "next", which fill N.Name
            // and N.Next.Name; N.Size is set to 5.
            var task = runner.RunOk($@"<Type.Derived Define='Dll' DllPath='{dll}'/>
                <TaskActions.CallFunction FunctionName='""root""' ResultVariable='N.Name'/><TaskActions.CallFunction FunctionName='""next""' ResultVariable='N.Next.Name'/>
                <TaskActions.CallFunction FunctionName='5' ResultVariable='N.Size'/>
                <Type.JsonSerialize ResultStructure='N' TypeName='Tree.Node' JsonString='J'/>");

            // Next.Next is null and Children is [] because the structure ends there. Size shows
            // the getter's 1, not the 5 that was set.
            Assert.Equal(@"{""Name"":""root"",""Next"":{""Name"":""next"",""Next"":null,""Children"":[],""Size"":1},""Children"":[],""Size"":1}", task.Variables.Get("J"));
        }
    }
}
