/*
 * Reads values at JsonPath from a named JSON session. The result can go into a variable, a new
 * dataset, or both, depending on which binder names are filled in.
 */
namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    using AutoMate.Constructs.v11.Json;
    using AutoMate.Plugins;
    using AutoMate.Plugins.Advanced.Actions;
    using AutoMate.Plugins.Advanced.Binders.Type;
    using AutoMate.Plugins.Runtime;
    using System;
    using System.Data;
    using AutoMate.Resources.Plugins.Advanced;

    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.JsonGetActivity))]
    public class JsonGetRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as JsonGetBinder;
            if (binder != null)
            {
                var jsonHandler = binder.RJsonObject;
                var jsonClient = (IJsonClient)this.GetSession(jsonHandler);
                DataTable dt = null;

                this.Progress = 45;
                // A table is created only when a Dataset name is given. Otherwise null is passed
                // to GetValues and no dataset is created afterwards.
                if (!string.IsNullOrEmpty(binder.Dataset))
                {
                    dt = new DataTable("Table1");
                }

                if (string.IsNullOrEmpty(binder.JsonPath))
                {
                    Log(R.ActivitySDJsonGetValueEmptyPathRunning, binder.JsonObject);
                }
                else
                {
                    Log(R.ActivitySDJsonGetValueRunning, binder.JsonPath, binder.JsonObject);
                }

                try
                {
                    var result = jsonClient.GetValues(binder.JsonPath, dt);
                    Progress = 80;

                    // Emptiness is checked on ResultVariable, but the RResultVariable value is the
                    // one written.
                    if (!string.IsNullOrEmpty(binder.ResultVariable))
                        UpdateVariable(binder.RResultVariable, result);

                    Progress = 90;
                }
                catch (Exception ex)
                {
                    throw new ActivityException(AdvancedErrors.JsonFail, string.Format(R.ErrorJsonFailed_f, ex.Message));
                }

                // This runs after the try block, so the dataset is published only when GetValues
                // succeeded. Errors from CreateDatasetDotNet are not wrapped as ActivityException.
                if (dt != null)
                {
                    var dataSet = new DataSet();
                    dataSet.Tables.Add(dt);

                    CreateDatasetDotNet(binder.Dataset, dataSet, false);
                }
            }
            else
                throw new ArgumentException("Activity binder mismatch (" + args.Binder.GetType() + ")");
        }
    }
}
