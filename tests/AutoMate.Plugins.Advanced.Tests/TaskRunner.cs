using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.CSharp;
using AutoMate.Plugins.Advanced.Runtime;
using AutoMate.Plugins.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoMate.Plugins.Advanced.Tests
{
    /// <summary>Runs a task written in a test through the task service, as RunTask does.</summary>
    public class TaskRunner
    {
        /// <summary>The folder of this test run's files, deleted when the tests end.</summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "amtest-" + Guid.NewGuid().ToString("N"));

        static TaskRunner()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(Root, true);
        }

        public TaskRunner()
        {
            Folder = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
            Service = new TaskService(new AdvancedPluginRuntime());
        }

        public string Folder { get; }
        public TaskService Service { get; }

        /// <summary>Writes a file into the test's folder and returns its path.</summary>
        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Runs the steps as the task file task.xml of the test's folder.</summary>
        public TaskInstance Run(string steps)
        {
            return Service.Run(Write("task.xml", "<Task>" + steps + "</Task>"));
        }

        /// <summary>Text as the value of an XML attribute, line ends kept.</summary>
        public static string Attribute(string text)
        {
            return SecurityElement.Escape(text).Replace("\r", "&#13;").Replace("\n", "&#10;");
        }

        /// <summary>Runs the steps and checks that the task fails with that step error code.</summary>
        public TaskInstance RunFails(string steps, Enum errorCode)
        {
            TaskInstance task = Run(steps);
            Assert.Equal(errorCode, Assert.IsType<ActivityException>(task.Error).ErrorCode);
            return task;
        }

        /// <summary>Compiles C# code, with the DLLs it references, into a DLL of the test's folder and returns its path.</summary>
        public string CompileDll(string name, string code, params string[] references)
        {
            string dll = Path.Combine(Folder, name);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(references) { OutputAssembly = dll }, code);
            Assert.Empty(result.Errors);
            return dll;
        }

        /// <summary>An array variable's upper bound.</summary>
        public int UpperBound(TaskInstance task, string name)
        {
            return ((Array)task.Variables.Get(name)).GetUpperBound(0);
        }

        /// <summary>
        /// Runs the steps with RunTask in a process of its own and returns the lines it printed. Steps
        /// that create AppDomains need this: a new domain takes its base folder from the program,
        /// and the test host's is not the plugin's.
        /// </summary>
        public string[] RunProgram(string steps)
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RunTask.exe");
            string task = Write("task.xml", "<Task>" + steps + "</Task>");
            bool mono = System.Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : program, (mono ? "\"" + program + "\" " : "") + "\"" + task + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output + error.Result).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>Runs the steps and fails the test with the task's error, if it has one.</summary>
        public TaskInstance RunOk(string steps)
        {
            TaskInstance task = Run(steps);
            Assert.True(task.Error == null, task.Error?.ToString());
            return task;
        }
    }
}
