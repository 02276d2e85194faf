/*
 * Serializes a named JSON session, or the part at JsonPath, to text and stores that text in the
 * result variable.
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

    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.JsonToTextActivity))]
    public class JsonToTextRuntime : ActivityRuntime
    {
        /// <summary>
        /// The step.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as JsonToTextBinder;
            if (binder != null)
            {
                var jsonHandler = binder.RJsonObject;
                var resultVariableName = binder.RResultVariable;
                var jsonClient = (IJsonClient)this.GetSession(jsonHandler);


                this.Progress = 45;

                // An empty path only selects a log message without the path. The empty value is
                // still passed to ToText.
                if (string.IsNullOrEmpty(binder.JsonPath))
                {
                    this.Log(R.ActivitySDJsonToTextRunning, binder.JsonObject, binder.ResultVariable);
                }
                else
                {
                    this.Log(R.ActivitySDJsonPathToTextRunning, binder.JsonPath, binder.JsonObject, binder.ResultVariable);
                }

                // A new default settings construct is made on every run, so no serializer options
                // come from the binder.
                JsonSerializerSettingsConstruct settings = new JsonSerializerSettingsConstruct();
                try
                {
                    var result = jsonClient.ToText(binder.JsonPath, settings);
                    this.Progress = 80;


                    // The variable is written only if ToText succeeded. Progress then moves from
                    // 80 to 90.
                    this.UpdateVariable(resultVariableName, result);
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
