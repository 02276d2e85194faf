/*
 * Writes several path/value pairs into a named JSON session with one SetValues call, building the
 * list from the binder's PropertyList in order.
 */
namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    using AutoMate.Constructs.v11.Json;
    using AutoMate.Plugins;
    using AutoMate.Plugins.Advanced.Actions;
    using AutoMate.Plugins.Advanced.Binders.Type;
    using AutoMate.Plugins.Runtime;
    using System;
    using System.Collections.Generic;
    using AutoMate.Resources.Plugins.Advanced;

    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.JsonSetValuesActivity))]
    public class JsonSetValuesRuntime : ActivityRuntime
    {
        /// <summary>
        /// The step.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as JsonSetValuesBinder;
            if (binder != null)
            {
                var jsonHandler = binder.RJsonObject;
                var jsonClient = (IJsonClient)this.GetSession(jsonHandler);

                this.Progress = 45;
                try
                {
                    this.Log(R.ActivitySDTypeJsonSetValuesRunning, binder.JsonObject);

                    var valuesList = new List<KeyValuePair<string, string>>();

                    foreach (AutoMate.Plugins.Advanced.Data.NewValue value in binder.PropertyList)
                    {
                        // Each row's Path and Value pass through ExpandAutoMateString before use.
                        // When IsNull is set, the expanded value is discarded and null is stored
                        // in the pair.
                        var path = this.ExpandAutoMateString(value.Path);
                        var newValue = this.ExpandAutoMateString(value.Value);
                        valuesList.Add(new KeyValuePair<string, string>(path, value.IsNull ? null : newValue));
                    }

                    // All pairs go to the client together, and 3 is passed as the second argument.
                    jsonClient.SetValues(valuesList, 3);

                    this.Progress = 90;
                }
                catch (ArgumentException)
                {
                    // An ArgumentException passes through unchanged. Other exceptions are wrapped
                    // as ActivityException with JsonFail.
                    throw;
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
