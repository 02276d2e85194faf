using System;
using AutoMate.Plugins.Advanced.MLCore;

namespace AutoMate.Plugins.Advanced.ML
{
    public class MachineLearningClient : IMachineLearningClient
    {
        public System.Type InputType { get; private set; }
        public System.Type OutputType { get; private set; }
        public void LoadModel(string modelFile, System.Type inputType, System.Type outputType) { throw new NotImplementedException(); }
        public object Predict(object input) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
