using System;
using System.Collections.Generic;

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
        public static IEnumerable<System.Type> CompileAndGetExportedTypes(string[] references, string[] sourceFiles) { throw new NotImplementedException(); }
    }
}
