/*
 * Loads a saved machine learning model from a folder and registers it as a named session, which
 * Close Model later removes by name. The folder must hold MLModel.zip together with ModelInput.cs
 * and ModelOutput.cs. The two source files are compiled at run time to obtain the model's input
 * and output types. Those types are then used to load the zip into a MachineLearningClient. Only
 * after both stages succeed is the client stored under the binder's session name. A failure in
 * either stage ends the step with its own error code.
 */
using AutoMate.Plugins.Advanced.Activities.MachineLearning;
using AutoMate.Plugins.Runtime;
using System;
using System.IO;
using System.Linq;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Binders.MachineLearning;
using AutoMate.Plugins.Advanced.MLCore;
using AutoMate.Plugins.Advanced.ML;
using AutoMate.Resources.Plugins.Advanced;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.MachineLearning
{
    /// <summary>
    /// Load Model Activity runtime implementation
    /// </summary>
    [ActivityRuntime(Executes = typeof(LoadModelActivity))]
    public class LoadModelRuntime : ActivityRuntime
    {
        /// <summary>
        /// Execution step for the Load Model activity
        /// </summary>
        /// <param name="args">Holds parameters and binding information</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as LoadModelBinder;

            Progress = 10;

            var fileLocation = Path.Combine(binder.ModelLocation, "MLModel.zip");
            var inputModelLocation = Path.Combine(binder.ModelLocation, "ModelInput.cs");
            var outputModelLocation = Path.Combine(binder.ModelLocation, "ModelOutput.cs");

            // All four checks must pass. A missing folder or any missing file raises the same load
            // error as a failed load, so that message alone does not tell which part was absent.
            if (Directory.Exists(binder.ModelLocation) && File.Exists(fileLocation) && File.Exists(inputModelLocation) && File.Exists(outputModelLocation))
            {
                Progress = 20;
                System.Type inputType, outputType;
                IMachineLearningClient client;
                try
                {
                    var exportedTypes = DynamicCompiler.CompileAndGetExportedTypes(new string[] { "netstandard.dll", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.ML.Data.dll") }, new string[] { inputModelLocation, outputModelLocation });
                    // Exactly two public types must come out of the two files. Any other count is
                    // thrown here and converted by the catch below into the compilation error.
                    if (exportedTypes.Count() != 2)
                    {
                        throw new ArgumentException();
                    }
                    // The first exported type is used as the model input and the last as the
                    // output.
                    inputType = exportedTypes.First();
                    outputType = exportedTypes.Last();
                }
                catch
                {
                    // The bare catch maps every compilation exception, including the count check
                    // above, to one error, and the original details are not kept.
                    throw new ActivityException(AdvancedErrors.ModelFileCompilationFailed, R.ActivityRuntimeErrorCompilationFailed);
                }

                Progress = 40;
                Log(R.ActivityRuntimeLoadModelLoad);
                try
                {
                    client = new MachineLearningClient();
                    client.LoadModel(fileLocation, inputType, outputType);
                }
                catch (Exception ex)
                {
                    // Writes the message and stack trace of the exception and of up to two nested
                    // inner exceptions to the event log. Anything nested more deeply is not
                    // logged.
                    WriteToWindowsEventLog(Plugins.LogType.Error, ex.Message);
                    WriteToWindowsEventLog(Plugins.LogType.Error, ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        WriteToWindowsEventLog(Plugins.LogType.Error, ex.InnerException.Message);
                        WriteToWindowsEventLog(Plugins.LogType.Error, ex.InnerException.StackTrace);
                        if (ex.InnerException.InnerException != null)
                        {
                            WriteToWindowsEventLog(Plugins.LogType.Error, ex.InnerException.InnerException.Message);
                            WriteToWindowsEventLog(Plugins.LogType.Error, ex.InnerException.InnerException.StackTrace);
                        }
                    }
                    throw new ActivityException(AdvancedErrors.ModelFileLoadError, R.UnableToLoadModelIO);
                }

                Progress = 80;

                #region Logging
                Log(string.Format(R.ActivityRuntimeLoadModelCreatingSession, binder.SessionName));
                #endregion
                // Because the session is added last, a failed compile or load leaves nothing
                // registered under the session name.
                AddSession(binder.SessionName, client, false);
            }
            else throw new ActivityException(AdvancedErrors.ModelFileLoadError, R.UnableToLoadModelIO);

            Progress = 90;
        }
    }
}
