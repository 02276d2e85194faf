/*
 * ModelFolder trains a tiny linear model once per test class and writes it beside the ModelInput
 * and ModelOutput source files that LoadModel compiles; xUnit shares it through IClassFixture. The
 * tests load it into session m, predict into structure R and JSON variable J, and check the errors
 * for a folder missing files, an input class that does not compile, an unknown input name and a
 * closed session.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using AutoMate.Plugins.Advanced.Actions;
using Microsoft.ML;
using Microsoft.ML.Trainers;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    /// <summary>
    /// A model folder: a tiny regression model (Price = 2 * Size) with its input and output classes.
    /// One training thread keeps the model the same on every run.
    /// </summary>
    public sealed class ModelFolder
    {
        public class Row
        {
            public float Size { get; set; }
            public float Price { get; set; }
        }

        public ModelFolder()
        {
            // The model folder is shared under TaskRunner.Root; tests needing a changed set of
            // files copy into their own runner.Folder instead.
            Path = Directory.CreateDirectory(System.IO.Path.Combine(TaskRunner.Root, "model")).FullName;
            var ml = new MLContext(seed: 1);
            // Sizes 1 to 20 with Price exactly twice Size, so a good fit predicts about 6 for Size
            // 3.
            IDataView data = ml.Data.LoadFromEnumerable(Enumerable.Range(1, 20).Select(i => new Row { Size = i, Price = 2 * i }));
            // SDCA reads its input from a Features vector, so Size is copied into one; one thread
            // with the fixed seed keeps training repeatable.
            var pipeline = ml.Transforms.Concatenate("Features", "Size")
                .Append(ml.Regression.Trainers.Sdca(new SdcaRegressionTrainer.Options { LabelColumnName = "Price", NumberOfThreads = 1 }));
            ml.Model.Save(pipeline.Fit(data), data.Schema, System.IO.Path.Combine(Path, "MLModel.zip"));
            // The classes declare the same columns as the saved schema, and Score is the
            // regression output column.
            File.WriteAllText(System.IO.Path.Combine(Path, "ModelInput.cs"), "public class ModelInput { public float Size { get; set; } public float Price { get; set; } }");
            File.WriteAllText(System.IO.Path.Combine(Path, "ModelOutput.cs"), "public class ModelOutput { public float Score { get; set; } }");
        }

        public string Path { get; }
    }

    public class MachineLearningTests : IClassFixture<ModelFolder>
    {
        private readonly TaskRunner runner = new TaskRunner();
        private readonly string model;

        public MachineLearningTests(ModelFolder folder)
        {
            model = folder.Path;
        }

        private string Load => $"<MachineLearning.LoadModel ModelLocation='{model}' SessionName='m'/>";

        private const string Run = "<MachineLearning.RunModel SessionName='m' ResultStructure='R' ResultVariable='J'><ModelInputProperty Name='Size' Value='3'/></MachineLearning.RunModel>";

        [Fact]
        public void LoadAndRunModelPredictIntoAStructureAndJson()
        {
            var task = runner.RunOk(Load + Run);

            // Size 3 must predict between 5.5 and 6.5, allowing for a fit that is not exactly 2 *
            // Size; the score is read as invariant-culture text.
            Assert.InRange(float.Parse((string)task.Variables.Get("R.Score"), CultureInfo.InvariantCulture), 5.5f, 6.5f);
            Assert.StartsWith("{\"Score\":", (string)task.Variables.Get("J"));
        }

        [Fact]
        public void LoadModelOfAFolderLackingAFileFails()
        {
            // Only the model zip is copied, with neither class file beside it.
            File.Copy(Path.Combine(model, "MLModel.zip"), Path.Combine(runner.Folder, "MLModel.zip"));

            runner.RunFails($"<MachineLearning.LoadModel ModelLocation='{runner.Folder}' SessionName='m'/>", AdvancedErrors.ModelFileLoadError);
        }

        [Fact]
        public void LoadModelWhoseInputClassDoesNotCompileFails()
        {
            foreach (string file in Directory.GetFiles(model))
                File.Copy(file, Path.Combine(runner.Folder, Path.GetFileName(file)));
            // Only the input class is replaced, with source that cannot compile, so the model and
            // output class stay valid.
            runner.Write("ModelInput.cs", "public class ModelInput { float }");

            runner.RunFails($"<MachineLearning.LoadModel ModelLocation='{runner.Folder}' SessionName='m'/>", AdvancedErrors.ModelFileCompilationFailed);
        }

        [Fact]
        public void RunModelWithAnInputTheModelLacksFails()
        {
            var task = runner.Run(Load + "<MachineLearning.RunModel SessionName='m' ResultStructure='R'><ModelInputProperty Name='Weight' Value='3'/></MachineLearning.RunModel>");

            Assert.Equal("Weight does not match the expected inputs or dimensions.", task.Error.Message);
        }

        [Fact]
        public void CloseModelRemovesTheSession()
        {
            var task = runner.Run(Load + "<MachineLearning.CloseModel SessionName='m'/>" + Run);

            // After CloseModel the session name is gone, so the following Run step fails.
            Assert.Equal("Session 'm' does not exist.", task.Error.Message);
        }
    }
}
