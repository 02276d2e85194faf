/*
 * Deletes a single field, given by Path, from a JSON session.
 */
namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    using AutoMate.Constructs.v11.Json;
    using AutoMate.Plugins;
    using AutoMate.Plugins.Advanced.Actions;
    using AutoMate.Plugins.Advanced.Binders.Type;
    using AutoMate.Plugins.Runtime;
    using AutoMate.Resources.Plugins.Advanced;
    using System;

    /// <summary>
    /// The json delete runtime class.
    /// </summary>
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.JsonDeleteActivity))]
    public class JsonDeleteRuntime : ActivityRuntime
    {
        /// <summary>
        /// The step.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // Deletes the field at Path from the session named by the resolved JsonObject value.
            var binder = args.Binder as JsonDeleteBinder;
            if (binder != null)
            {
                // No try block surrounds these calls, so errors from GetSession or DeleteField
                // reach the caller unwrapped rather than as ActivityException.
                IJsonClient jsonClient = (IJsonClient)this.GetSession(binder.RJsonObject);

                this.Progress = 45;
                this.Log(R.ActivitySDJsonDeleteFieldRunning, binder.Path, binder.JsonObject);
                jsonClient.DeleteField(binder.Path);
                this.Progress = 90;
            }
            else
            {
                // Here the mismatch message comes from a resource format string instead of a
                // literal.
                throw new ArgumentException(string.Format(R.ErrorActivityBinderMismatch, args.Binder.GetType()));
            }
        }
    }
}
