// Stand-in for the host's BASIC script engine: the task's script code is compiled as Visual Basic
// in memory (global imports System and Microsoft.VisualBasic) and run in this process. The task's
// variables are the script's variables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using AutoMate.Plugins.Runtime;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;

namespace AutoMate.Plugins.Utilities.VBScript
{
    public enum ScriptType
    {
        VBScript
    }

    public enum ScriptErrors
    {
        CompilationFailed
    }

    internal class ScriptEngine
    {
        private static readonly Regex PlainName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");

        private readonly Variables variables;
        private readonly StringBuilder registered = new StringBuilder();
        private readonly List<MetadataReference> references = new[] { typeof(object), typeof(Uri), typeof(Enumerable), typeof(Microsoft.VisualBasic.Strings) }
            .Select(t => (MetadataReference)MetadataReference.CreateFromFile(t.Assembly.Location)).ToList();
        private int compilations;

        public ScriptEngine(Variables variables)
        {
            this.variables = variables;
        }

        /// <summary>Adds module-level code (functions, subs, fields) for the rest of the task.</summary>
        public void RegisterCode(string code)
        {
            registered.AppendLine(code);
        }

        /// <summary>Adds the code of a file, named relative to the current folder, with or without quotes.</summary>
        public void RegisterModule(string module)
        {
            registered.AppendLine(File.ReadAllText(Path.GetFullPath(module.Trim().Trim('"'))));
        }

        /// <summary>Adds the assembly that a '#Reference line names, by file or by assembly name.</summary>
        public void RegisterReference(string line)
        {
            string name = line.Trim().Substring("'#Reference".Length).Trim().Trim('"');
            Assembly assembly = File.Exists(name) ? Assembly.LoadFrom(name) : Assembly.Load(name);
            references.Add(MetadataReference.CreateFromFile(assembly.Location));
            lock (Referenced)
                Referenced[assembly.GetName().Name] = assembly;
        }

        // The referenced assemblies, for the scripts, which are loaded from memory, to find them.
        private static readonly Dictionary<string, Assembly> Referenced = new Dictionary<string, Assembly>();

        static ScriptEngine()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                Assembly assembly;
                lock (Referenced)
                    return Referenced.TryGetValue(new AssemblyName(e.Name).Name, out assembly) ? assembly : null;
            };
        }

        /// <summary>Compiles the registered code with this code and runs its Sub Main, if it has one.</summary>
        public void Run(string code)
        {
            Invoke(code, "Main");
        }

        /// <summary>The value of a BASIC expression, compiled beside the registered code.</summary>
        public object Evaluate(string expression)
        {
            return Invoke("Function Evaluate__() As Object\r\nReturn (" + expression + ")\r\nEnd Function", "Evaluate__");
        }

        // The task's variables with plain names, except those that the script code declares itself, are
        // module-level variables of the script: set from the task before it runs, given back after.
        private object Invoke(string code, string method)
        {
            VisualBasicCompilation compilation = Compilation("Module Script\r\n" + registered + code + "\r\nEnd Module\r\n");
            var declared = new HashSet<string>(compilation.GetTypeByMetadataName("Script").MemberNames, StringComparer.OrdinalIgnoreCase);
            string[] shared = variables.Names.Where(n => PlainName.IsMatch(n) && !declared.Contains(n)).ToArray();
            string fields = "Partial Module Script\r\n" + string.Concat(shared.Select(n => "Public [" + n + "] As Object\r\n")) + "End Module\r\n";
            System.Type script = Compile(compilation.AddSyntaxTrees(VisualBasicSyntaxTree.ParseText(fields))).GetType("Script");
            foreach (string name in shared)
                script.GetField(name).SetValue(null, variables.Get(name));
            try
            {
                MethodInfo info = script.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                return info?.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                foreach (string name in shared)
                    variables.Set(name, script.GetField(name).GetValue(null));
            }
        }

        private VisualBasicCompilation Compilation(string source)
        {
            var options = new VisualBasicCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                globalImports: GlobalImport.Parse("System", "Microsoft.VisualBasic"),
                optionStrict: OptionStrict.Off, optionExplicit: false, optionInfer: true);
            return VisualBasicCompilation.Create("Script" + ++compilations, new[] { VisualBasicSyntaxTree.ParseText(source) }, references, options);
        }

        private static Assembly Compile(VisualBasicCompilation compilation)
        {
            using (var image = new MemoryStream())
            {
                var result = compilation.Emit(image);
                if (!result.Success)
                {
                    var errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.GetMessage());
                    throw new ActivityException(ScriptErrors.CompilationFailed, "The script does not compile: " + string.Join(" ", errors));
                }
                return Assembly.Load(image.ToArray());
            }
        }
    }
}
