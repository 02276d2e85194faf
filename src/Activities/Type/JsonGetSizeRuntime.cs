/*
 * Stores the size that the session's GetArraySize reports for JsonPath into a result variable. Any
 * failure is reported as an ActivityException with JsonFail.
 */
namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    using AutoMate.Constructs.v11.Json;
    using AutoMate.Plugins;
    using AutoMate.Plugins.Advanced.Actions;
    using AutoMate.Plugins.Advanced.Binders.Type;
    using AutoMate.Plugins.Runtime;
    using System;
    using AutoMate.Resources.Plugins.Advanced;

    /// <summary>
    /// The json get size runtime class.
    /// </summary>
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.JsonGetSizeActivity))]
    public class JsonGetSizeRuntime : ActivityRuntime
    {
        /// <summary>
        /// The step.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as JsonGetSizeBinder;
            if (binder != null)
            {
                var jsonHandler = binder.RJsonObject;
                // The variable name is read from the binder before the session lookup, and is used
                // only after a successful size read.
                var resultVariableName = binder.RResultVariable;
                var jsonClient = (IJsonClient)this.GetSession(jsonHandler);
                
                this.Progress = 45;
                try
                {
                    // An empty path only switches to a different log message. The same JsonPath
                    // value is still passed to GetArraySize.
                    if (string.IsNullOrEmpty(binder.JsonPath))
                    {
                        this.Log(R.ActivitySDTypeJsonGetSizeEmptyPathRunning, binder.JsonPath, binder.JsonObject, binder.ResultVariable);
                    }
                    else
                    {
                        this.Log(R.ActivitySDTypeJsonGetSizeRunning, binder.JsonPath, binder.JsonObject, binder.ResultVariable);
                    }

                    // This is the same call that JsonAddToRuntime uses to find its append index.
                    var size = jsonClient.GetArraySize(binder.JsonPath);
                    this.UpdateVariable(resultVariableName, size);
                    this.Progress = 90;
                }
                catch (Exception ex)
                {
                    throw new ActivityException(AdvancedErrors.JsonFail, string.Format(R.ErrorJsonFailed_f, ex.Message));
                }
            }
            else
            {
                throw new ArgumentException("Activity binder mismatch (" + args.Binder.GetType() + ")");
            }
        }
    }
}
