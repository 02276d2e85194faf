using System;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.TaskActions;
using AutoMate.Plugins.Advanced.Binders.TaskActions;
using AutoMate.Resources.Plugins.Advanced;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.TaskActions
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.TaskActions.CallFunctionActivity))]
    public class CallFunctionTaskRuntime : ActivityRuntime
    {

        protected override void ExecuteStep(ExecuteArgs args)
        {

            // A direct cast, so a binder of the wrong type throws InvalidCastException outside the
            // try.
            CallFunctionBinder binder = (CallFunctionBinder)args.Binder;

            string storedVar = binder.ResultVariable;

            string functionName = ExpandAutoMateString(binder.RFunctionName);

            try
            {
                // With a result variable, the function's output is stored in it. With none, the
                // function runs for its side effects only.
                if (!string.IsNullOrEmpty(storedVar))
                {
                    Log(R.ActivityRunningCallFunction, functionName, storedVar);
                    //Expand a AM string like "%Reset Memory()%" where member is a Function instead of a Property.
                    UpdateVariable(storedVar, "%" + functionName + "%", false, false, true);
                }
                else
                {
                    //Call a Function only, it doesn't return a value, .e.g Reset Memory, Close Application, etc.
                    Log(R.ActivityRunningCallFunctionOnly, functionName);
                    //Expand a AM string like "%Reset Memory()%" where member is a Function instead of a Property.
                    ExpandAutoMateString("%" + functionName + "%");
                }
            }
            catch (Exception ex)
            {
                // Muffle decides whether the failure stops the task. Any exception, including
                // AutoMate ones, is turned into FunctionRuntimeError.
                Muffle(() =>
                {
                    throw new ActivityException(AutomateActionErrors.FunctionRuntimeError, ex.Message);
                });
            }
        }
    }
}
