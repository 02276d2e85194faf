/*
 * Exercises the JSON steps on a document named doc, made by Type.JsonCreate and read back whole by
 * Type.JsonToText through Text. Most checks compare the full serialized text, so key order and
 * number format matter: new fields follow the existing ones in the order added. DocName lets a
 * step reach the document through the variable D, as %D%, instead of by its literal name.
 */
using System.Data;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    public class JsonDocumentTests
    {
        private readonly TaskRunner runner = new TaskRunner();

        /// <summary>
        /// A number, an array and a nested object give the path steps each shape to work on.
        /// </summary>
        private const string Doc = @"<Type.JsonCreate JsonObject='doc' JsonString='{""a"":1,""list"":[1,2,3],""inner"":{""b"":true}}'/>";

        /// <summary>Sets the variable D to the document's name.</summary>
        private const string DocName = @"<TaskActions.CallFunction FunctionName='""doc""' ResultVariable='D'/>";

        /// <summary>
        /// Appends a JsonToText of the whole document and returns T, so the steps must leave a
        /// document called doc.
        /// </summary>
        private string Text(string steps)
        {
            return (string)runner.RunOk(steps + "<Type.JsonToText JsonObject='doc' ResultVariable='T'/>").Variables.Get("T");
        }

        [Fact]
        public void JsonCreateMakesADocumentFromTextOrFromNothing()
        {
            Assert.Equal(@"{""a"":1,""list"":[1,2,3],""inner"":{""b"":true}}", Text(Doc));
            // An empty JsonString yields an empty object rather than an error.
            Assert.Equal("{}", Text("<Type.JsonCreate JsonObject='doc' JsonString=''/>"));
        }

        [Fact]
        public void JsonAddAddsAFieldOfEachTypeAtTheRootOrAtAPath()
        {
            // One JsonAdd for each Type: objectString parses the text as JSON, objectName copies
            // the document named other, IsNull writes null without a Type, and Path puts deep
            // inside inner instead of at the root.
            string text = Text(Doc + @"<Type.JsonCreate JsonObject='other' JsonString='{""c"":3}'/>
                <Type.JsonAdd JsonObject='doc' NewField='s' NewValue='hi' Type='string'/>
                <Type.JsonAdd JsonObject='doc' NewField='n' NewValue='2.5' Type='numeric'/>
                <Type.JsonAdd JsonObject='doc' NewField='t' NewValue='true' Type='boolean'/>
                <Type.JsonAdd JsonObject='doc' NewField='arr' NewValue='[1,""x""]' Type='array'/>
                <Type.JsonAdd JsonObject='doc' NewField='o' NewValue='{""k"":""v""}' Type='objectString'/>
                <Type.JsonAdd JsonObject='doc' NewField='copy' NewValue='other' Type='objectName'/>
                <Type.JsonAdd JsonObject='doc' NewField='z' IsNull='true'/>
                <Type.JsonAdd JsonObject='doc' Path='inner' NewField='deep' NewValue='d' Type='string'/>" + DocName
                + "<Type.JsonAdd JsonObject='%D%' NewField='big' NewValue='123456789' Type='numeric'/>");

            // 123456789 is written as a plain whole number, and inner gains deep after b.
            Assert.Equal(@"{""a"":1,""list"":[1,2,3],""inner"":{""b"":true,""deep"":""d""},""s"":""hi"",""n"":2.5,""t"":true,""arr"":[1,""x""],""o"":{""k"":""v""},""copy"":{""c"":3},""z"":null,""big"":123456789}", text);
        }

        [Fact]
        public void JsonAddOfAValueThatDoesNotFitTheTypeFails()
        {
            var task = runner.Run(Doc + "<Type.JsonAdd JsonObject='doc' NewField='n' NewValue='many' Type='numeric'/>");

            // The message quotes the value and names the expected type.
            Assert.Equal("The value \"many\" is not a valid numeric.", task.Error.Message);
        }

        [Fact]
        public void JsonAddToInsertsAtTheTopTheBottomAndAnIndex()
        {
            // Steps apply in order, so index 2 counts after top was added: the list is
            // top,1,2,3,false when {"k":1} goes in before 2. With JsonTypes String the object text
            // still lands as an object, not a quoted string.
            string text = Text(Doc + @"<Type.JsonAddTo JsonObject='doc' JsonPath='list' JsonWhereToAdd='AtTop' ValueToAdd='top' JsonTypes='Text'/>
                <Type.JsonAddTo JsonObject='doc' JsonPath='list' JsonWhereToAdd='AtBottom' ValueToAdd='false' JsonTypes='Boolean'/>
                <Type.JsonAddTo JsonObject='doc' JsonPath='list' JsonWhereToAdd='AtIndex' IndexToAdd='2' ValueToAdd='{""k"":1}' JsonTypes='String'/>
                <Type.JsonAddTo JsonObject='doc' JsonPath='list' JsonWhereToAdd='AtBottom' ValueToAdd='123456789' JsonTypes='Number'/>");

            Assert.Equal(@"{""a"":1,""list"":[""top"",1,{""k"":1},2,3,false,123456789],""inner"":{""b"":true}}", text);
        }

        [Fact]
        public void JsonDeleteRemovesAField()
        {
            Assert.Equal(@"{""a"":1,""list"":[1,2,3]}", Text(Doc + "<Type.JsonDelete JsonObject='doc' Path='inner'/>"));
            // The second case deletes through the %D% name.
            Assert.Equal(@"{""list"":[1,2,3],""inner"":{""b"":true}}", Text(Doc + DocName + "<Type.JsonDelete JsonObject='%D%' Path='a'/>"));
        }

        [Fact]
        public void JsonDeleteFromRemovesAnIndexOrAllChildren()
        {
            // Index 1 is zero-based, so of 1,2,3 the value 2 goes; All leaves an empty array in
            // place.
            Assert.Equal(@"{""a"":1,""list"":[1,3],""inner"":{""b"":true}}", Text(Doc + "<Type.JsonDeleteFrom JsonObject='doc' JsonPath='list' JsonDeleteBy='Index' IndexToDelete='1'/>"));
            Assert.Equal(@"{""a"":1,""list"":[],""inner"":{""b"":true}}", Text(Doc + "<Type.JsonDeleteFrom JsonObject='doc' JsonPath='list' JsonDeleteBy='All'/>"));
        }

        [Fact]
        public void JsonGetReadsAValueIntoAVariableAndADataset()
        {
            // The rows have different keys, so the dataset needs a column for each key seen.
            var task = runner.RunOk(@"<Type.JsonCreate JsonObject='doc' JsonString='{""name"":""box"",""rows"":[{""x"":1,""y"":""a""},{""x"":2}]}'/>
                <Type.JsonGet JsonObject='doc' JsonPath='name' ResultVariable='N'/>
                <Type.JsonGet JsonObject='doc' JsonPath='rows' ResultVariable='R' Dataset='D'/>");

            Assert.Equal("box", task.Variables.Get("N"));
            // A non-scalar value goes into the variable as its JSON text.
            Assert.Equal(@"[{""x"":1,""y"":""a""},{""x"":2}]", task.Variables.Get("R"));
            DataTable table = ((DataSet)task.Variables.Get("D")).Tables[0];
            // The second row lacks y, so that cell is DBNull, and x is kept as the text "2", not a
            // number.
            Assert.Equal(new object[] { "2", System.DBNull.Value }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void JsonGetSizeCountsAnArray()
        {
            // S must hold an Int32, since Assert.Equal compares it with the int 3.
            Assert.Equal(3, runner.RunOk(Doc + "<Type.JsonGetSize JsonObject='doc' JsonPath='list' ResultVariable='S'/>").Variables.Get("S"));
        }

        [Fact]
        public void JsonSetValuesSetsSeveralPathsKeepingNumbersAndBooleans()
        {
            // a and inner.b keep their JSON types when set from text, and list[0] addresses an
            // array element.
            string text = Text(Doc + @"<Type.JsonSetValues JsonObject='doc'>
                <NewValue Path='a' Value='7'/><NewValue Path='inner.b' Value='false'/><NewValue Path='list[0]' IsNull='true'/>
              </Type.JsonSetValues>");

            Assert.Equal(@"{""a"":7,""list"":[null,2,3],""inner"":{""b"":false}}", text);
        }

        [Fact]
        public void JsonToTextWritesThePartAtAPath()
        {
            // JsonPath limits the output to the inner object.
            Assert.Equal(@"{""b"":true}", runner.RunOk(Doc + "<Type.JsonToText JsonObject='doc' JsonPath='inner' ResultVariable='T'/>").Variables.Get("T"));
        }
    }
}
