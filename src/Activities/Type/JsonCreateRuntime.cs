/*
 * Creates a JSON client from the binder's text and registers it as a session under the JsonObject
 * value. The other runtimes in this document look such sessions up through GetSession.
 */
namespace AutoMate.Plugins.Advanced.Runtime.Activities.Type
{
    using AutoMate.Plugins;
    using AutoMate.Plugins.Runtime;
    using AutoMate.Plugins.Advanced.Actions;
    using System;
    using AutoMate.Plugins.Advanced.Binders.Type;
    using AutoMate.Constructs.v11.Json;
    using AutoMate.ActionPlugin;
    using AutoMate.Resources.Plugins.Advanced;

    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.Type.JsonCreateActivity))]
    public class JsonCreateRuntime : ActivityRuntime
    {
        /// <summary>
        /// The step.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as JsonCreateBinder;
            if (binder != null)
            {
                this.Log(R.ActivitySDTypeCreateJsonObjectRunning, binder.JsonObject);

                // if json string is empty make it {}
                if (string.IsNullOrWhiteSpace(binder.JsonString))
                {
                    // Blank or whitespace-only text is replaced on the binder itself, so an empty
                    // input starts an empty JSON object.
                    binder.JsonString = "{}";
                }

                IJsonClient jsonClient = new JsonClient(binder.JsonString)
                {
                  ObjectName = binder.JsonObject
                };

                // The session is keyed by JsonObject, not by an R-prefixed value. The explicit
                // cast to IDisposable is checked at run time against the concrete client.
                this.AddSession(binder.JsonObject, (IDisposable)jsonClient, false);
            }
            else
            {
                throw new ArgumentException("Activity binder mismatch (" + args.Binder.GetType() + ")");
            }
        }
    }
}
