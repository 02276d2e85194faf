/*
 * Removes either one element or every element from a JSON array in a named session. JsonPath picks
 * the array and JsonDeleteBy picks the mode. The empty-path and non-empty-path branches make
 * identical client calls and differ only in which log message they write.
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
    /// The json delete from runtime class.
    /// </summary>
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.JsonDeleteFromActivity))]
    public class JsonDeleteFromRuntime : ActivityRuntime
    {
        /// <summary>
        /// The step.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as JsonDeleteFromBinder;
            if (binder != null)
            {
                var jsonHandler = binder.RJsonObject;
                var jsonClient = (IJsonClient)this.GetSession(jsonHandler);

                this.Progress = 45;
                try
                {
                    // An empty JsonPath only selects log messages that omit the path. The empty or
                    // null path is still passed to the client unchanged.
                    if (string.IsNullOrEmpty(binder.JsonPath))
                    {
                        // Index mode logs IndexToDelete but deletes at RJsonIndexToDelete.
                        if (binder.JsonDeleteBy == JsonDeleteBy.Index)
                        {
                            this.Log(R.ActivitySDTypeJsonObjectDeleteIndexFromArrayEmptyPathRunning, binder.IndexToDelete, binder.JsonPath, binder.JsonObject);
                            jsonClient.DeleteIndexFromArray(binder.JsonPath, binder.RJsonIndexToDelete);
                        }
                        else
                        {
                            // Any JsonDeleteBy other than Index clears all children of the array.
                            this.Log(R.ActivitySDTypeJsonObjectDeleteAllFromArrayEmptyPathRunning, binder.JsonObject);
                            jsonClient.DeleteAllChildrenFromArray(binder.JsonPath);
                        }
                    }
                    else
                    {
                        if (binder.JsonDeleteBy == JsonDeleteBy.Index)
                        {
                            this.Log(R.ActivitySDJsonDeleteIndexFromArrayRunning, binder.IndexToDelete, binder.JsonPath, binder.JsonObject);
                            jsonClient.DeleteIndexFromArray(binder.JsonPath, binder.RJsonIndexToDelete);
                        }
                        else
                        {
                            this.Log(R.ActivitySDJsonDeleteAllChildrenFromArrayRunning, binder.JsonPath, binder.JsonObject);
                            jsonClient.DeleteAllChildrenFromArray(binder.JsonPath);
                        }
                    }
                    
                    this.Progress = 90;
                }
                catch (ArgumentException)
                {
                    // An ArgumentException from the client passes through unchanged so that its
                    // type survives. Every other exception is wrapped as an ActivityException with
                    // JsonFail and the original message.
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
