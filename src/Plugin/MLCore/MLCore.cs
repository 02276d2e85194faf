using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CSharp;

namespace AutoMate.Plugins.Advanced.MLCore
{
    /// <summary>A loaded machine-learning model, held in a session.</summary>
    public interface IMachineLearningClient : IDisposable
    {
        System.Type InputType { get; }
        System.Type OutputType { get; }
        void LoadModel(string modelFile, System.Type inputType, System.Type outputType);
        object Predict(object input);
    }

    public static class DynamicCompiler
    {
        /// <summary>
        /// Compiles C# files in memory and returns their public types. A bare reference name such as
        /// "netstandard.dll" is looked for in the runtime's folder and its Facades folder.
        /// </summary>
        public static IEnumerable<System.Type> CompileAndGetExportedTypes(string[] references, string[] sourceFiles)
        {
            string runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
            string[] paths = references.Select(r => Path.IsPathRooted(r) ? r
                : new[] { Path.Combine(runtime, r), Path.Combine(runtime, "Facades", r) }.FirstOrDefault(File.Exists) ?? r).ToArray();
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromFile(new CompilerParameters(paths) { GenerateInMemory = true }, sourceFiles);
            if (results.Errors.HasErrors)
                throw new InvalidOperationException(string.Join(" ", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString())));
            return results.CompiledAssembly.GetExportedTypes();
        }
    }
}
