/*
 * Wraps an ML.NET model whose input and output classes are known only at run time. LoadModel loads
 * the saved model, builds a PredictionEngine for those two types through reflection and keeps it
 * with the types; Predict then calls that engine, so LoadModel must come first, and Dispose
 * releases the engine.
 */
using System.Reflection;
using AutoMate.Plugins.Advanced.MLCore;
using Microsoft.ML;
using Microsoft.ML.Data;

namespace AutoMate.Plugins.Advanced.ML
{
    /// <summary>An ML.NET model with a prediction engine for the model's input and output classes.</summary>
    public class MachineLearningClient : IMachineLearningClient
    {
        private object engine;

        public System.Type InputType { get; private set; }
        public System.Type OutputType { get; private set; }

        /// <summary>Loads a model saved by ML.NET (MLModel.zip).</summary>
        public void LoadModel(string modelFile, System.Type inputType, System.Type outputType)
        {
            var context = new MLContext();
            DataViewSchema schema;
            ITransformer model = context.Model.Load(modelFile, out schema);
            // CreatePredictionEngine is generic and the types exist only at run time, so the
            // overload taking a transformer, a bool and two schema definitions is found by
            // reflection.
            MethodInfo create = typeof(ModelOperationsCatalog).GetMethod(nameof(ModelOperationsCatalog.CreatePredictionEngine),
                new[] { typeof(ITransformer), typeof(bool), typeof(SchemaDefinition), typeof(SchemaDefinition) });
            // Passes true for ignoreMissingColumns and null for both schema definitions.
            engine = create.MakeGenericMethod(inputType, outputType).Invoke(context.Model, new object[] { model, true, null, null });
            InputType = inputType;
            OutputType = outputType;
        }

        public object Predict(object input)
        {
            // Looking Predict up with InputType picks its one-argument overload.
            return engine.GetType().GetMethod("Predict", new[] { InputType }).Invoke(engine, new[] { input });
        }

        public void Dispose()
        {
            (engine as System.IDisposable)?.Dispose();
        }
    }
}
