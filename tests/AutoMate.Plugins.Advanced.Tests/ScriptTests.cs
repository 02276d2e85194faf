/*
 * Runs BasicScript.Execute on inline code or script files, and TaskActions.CallFunction, to check
 * how scripts share functions and variables with the task. Scripts use CRLF line breaks. The tests
 * cover Main reading and writing task variables, '#Uses and '#Reference header lines, the working
 * folder, compiler and missing-file errors, and OnError='continue'.
 */
using System.IO;
using AutoMate.Plugins.Advanced.Actions;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    public class ScriptTests
    {
        private readonly TaskRunner runner = new TaskRunner();

        private string Script(string script)
        {
            // The script goes through TaskRunner.Attribute before being placed between single
            // quotes, since it holds quotes and line breaks.
            return $"<BasicScript.Execute Script='{TaskRunner.Attribute(script)}'/>";
        }

        [Fact]
        public void ExecuteRegistersTheFunctionsAndRunsMainWithItsPrivateSubsOverTheTasksVariables()
        {
            // CallFunction with a literal sets Given to 21 and Result to 0, so Main finds both as
            // task variables.
            var task = runner.RunOk("<TaskActions.CallFunction FunctionName='21' ResultVariable='Given'/>"
                + "<TaskActions.CallFunction FunctionName='0' ResultVariable='Result'/>"
                + Script("Function Twice(n)\r\n  Twice = n * 2\r\nEnd Function\r\n"
                + "Private Function Label(v)\r\n  Label = \"v=\" & v\r\nEnd Function\r\n"
                + "Sub Main\r\n  Result = Label(Twice(Given))\r\nEnd Sub"));

            // Twice(21) is 42 and the private Label turns it into "v=42", which Main leaves in
            // Result.
            Assert.Equal("v=42", task.Variables.Get("Result"));
        }

        [Fact]
        public void ExecuteRunsAScriptFileWithTheModulesAndReferencesItUses()
        {
            // tools.dll gives the script a .NET type to create; main.bas pulls in helpers.bas by
            // name and the DLL by path through its header lines.
            string dll = runner.CompileDll("tools.dll", "namespace Tools { public class Item { public string Sku = \"x1\"; } }");
            runner.Write("helpers.bas", "Function Greet(name)\r\n  Greet = \"hi \" & name\r\nEnd Function\r\n");
            string script = runner.Write("main.bas", $"'#Uses \"helpers.bas\"\r\n'#Reference {dll}\r\n"
                + "Sub Main\r\n  System.IO.File.WriteAllText(\"out.txt\", Greet(New Tools.Item().Sku))\r\nEnd Sub");

            runner.RunOk($"<BasicScript.Execute Filename='{script}'/>");

            // out.txt was written with a relative path, so finding it in runner.Folder shows the
            // script ran there.
            Assert.Equal("hi x1", File.ReadAllText(Path.Combine(runner.Folder, "out.txt")));
        }

        [Fact]
        public void ExecuteOfAScriptFileNamedWithoutAFolderRunsAndAFailingScriptLeavesTheWorkingFolderAsItWas()
        {
            // The process-wide current folder is saved and restored in finally, as changing it
            // affects everything else in the process.
            string previous = Directory.GetCurrentDirectory();
            runner.Write("touch.bas", "Sub Main\r\n  System.IO.File.WriteAllText(\"here.txt\", \"x\")\r\nEnd Sub");
            string failing = Path.Combine(Directory.CreateDirectory(Path.Combine(runner.Folder, "sub")).FullName, "fails.bas");
            File.WriteAllText(failing, "Sub Main\r\n  Throw New Exception(\"stop\")\r\nEnd Sub");
            Directory.SetCurrentDirectory(runner.Folder);
            try
            {
                // touch.bas has no folder in its name and is found from the current folder.
                runner.RunOk("<BasicScript.Execute Filename='touch.bas'/>");
                Assert.True(File.Exists(Path.Combine(runner.Folder, "here.txt")));

                // fails.bas lives in sub; after it throws, the current folder must still be
                // runner.Folder.
                Assert.NotNull(runner.Run($"<BasicScript.Execute Filename='{failing}'/>").Error);
                Assert.Equal(runner.Folder, Directory.GetCurrentDirectory());
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public void ExecuteOfAMissingScriptFileFailsUnlessErrorsContinue()
        {
            var task = runner.RunFails("<BasicScript.Execute Filename='/no/such.bas'/>", AutomateBasicActionErrors.ShowDialog);
            Assert.Equal("The script file /no/such.bas does not exist.", task.Error.Message);

            // With OnError set to continue the missing file no longer stops the task, and the next
            // step logs.
            runner.RunOk("<BasicScript.Execute Filename='/no/such.bas' OnError='continue'/>"
                + "<AutoMateActions.WriteToLog Log='went on' LoggingLevel='VERBOSE'/>");
            Assert.Contains("[System InfoMessage] went on", runner.Service.LogLines);
        }

        [Fact]
        public void ExecuteOfAScriptThatDoesNotCompileFailsWithTheCompilersMessage()
        {
            var task = runner.Run(Script("Sub Main\r\n  NoSuchThing()\r\nEnd Sub"));

            // The error carries the compiler's own text about the undeclared name.
            Assert.Contains("'NoSuchThing' is not declared", task.Error.Message);
        }

        [Fact]
        public void CallFunctionStoresTheResultOfARegisteredOrBuiltInFunction()
        {
            // After Execute, Twice stays registered for CallFunction; UCase is built in and needs
            // no script, and R holds the text "42".
            var task = runner.RunOk(Script("Function Twice(n)\r\n  Twice = n * 2\r\nEnd Function")
                + "<TaskActions.CallFunction FunctionName='Twice(21)' ResultVariable='R'/>"
                + "<TaskActions.CallFunction FunctionName='UCase(\"abc\")' ResultVariable='U'/>");

            Assert.Equal("42", task.Variables.Get("R"));
            Assert.Equal("ABC", task.Variables.Get("U"));
        }

        [Fact]
        public void CallFunctionWithoutAResultVariableRunsTheFunctionForItsEffect()
        {
            string output = Path.Combine(runner.Folder, "touched.txt");
            // Without a ResultVariable only the file Touch writes can show the call ran.
            runner.RunOk(Script("Function Touch(path)\r\n  System.IO.File.WriteAllText(path, \"x\")\r\n  Touch = True\r\nEnd Function")
                + $"<TaskActions.CallFunction FunctionName='Touch(\"{output}\")'/>");

            Assert.True(File.Exists(output));
        }

        [Fact]
        public void CallFunctionOfAnUnknownFunctionFailsUnlessErrorsContinue()
        {
            // An undeclared function fails at run time with FunctionRuntimeError.
            runner.RunFails("<TaskActions.CallFunction FunctionName='Nothing(1)' ResultVariable='R'/>", AutomateActionErrors.FunctionRuntimeError);

            runner.RunOk("<TaskActions.CallFunction FunctionName='Nothing(1)' ResultVariable='R' OnError='continue'/>"
                + "<AutoMateActions.WriteToLog Log='went on' LoggingLevel='VERBOSE'/>");
            Assert.Contains("[System InfoMessage] went on", runner.Service.LogLines);
        }
    }
}
