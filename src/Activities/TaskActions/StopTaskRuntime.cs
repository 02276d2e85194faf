/*
 * Stops the running task in one of three ways picked by StopTaskColumns: the current instance, all
 * instances, or the current instance as an error. The error mode carries a code and message built
 * from the binder. Only the error mode changes the code and text from their defaults.
 */
using AutoMate.Plugins.Advanced.Activities.TaskActions;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Binders.TaskActions;
using AutoMate.Resources.Plugins.Advanced;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.TaskActions
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.TaskActions.StopTaskActivity))]
    public class StopTaskRuntime : ActivityRuntime
    {

        protected override void ExecuteStep(ExecuteArgs args)
        {
            StopTaskBinder binder = (StopTaskBinder)args.Binder;

            // These are the defaults passed to StopTask, code 0 and an empty note; the first two
            // modes pass them unchanged.
            int error = 0;
            string note = string.Empty;

            string message = string.Empty;

            //Stop Current Task
            if (binder.StopTaskColumns == StopTaskColumns.CurrentTask)
            {
                Log(R.ActivityStoppingTask);
                // The cast carries the AutomateStopMode value across to the runtime's StopMode by
                // its numeric value.
                StopTask((Plugins.StopMode)AutomateStopMode.CurrentTask, note, error);
            }
            if (binder.StopTaskColumns == StopTaskColumns.AllTaskInstance)
            {
                Log(R.ActivityStoppingTask);
                StopTask((Plugins.StopMode)AutomateStopMode.AllTaskInstance, note, error);
            }

            if (binder.StopTaskColumns == StopTaskColumns.CurrentTaskAsError)
            {
                if (!string.IsNullOrEmpty(binder.CustomeError))
                {
                    error = binder.RCustomeError;
                }

                // At most one of the three message cases matches: code only, text only, or both,
                // where the format gets the text first and then the code. With neither, message
                // stays empty and error stays 0.
                if (!string.IsNullOrEmpty(binder.CustomeError) && string.IsNullOrEmpty(binder.CustomeErrorText))
                {
                    message = string.Format(R.StopTaskErrorCode_f, binder.CustomeError);
                }
                if (string.IsNullOrEmpty(binder.CustomeError) && !string.IsNullOrEmpty(binder.CustomeErrorText))
                {
                    message = string.Format(R.StopTaskError_f, binder.CustomeErrorText);
                }

                if (!string.IsNullOrEmpty(binder.CustomeError) && !string.IsNullOrEmpty(binder.CustomeErrorText))
                {
                    message = string.Format(R.StopTaskBothErrorCode_f, binder.CustomeErrorText, binder.CustomeError);
                }

                StopTask((Plugins.StopMode)AutomateStopMode.CurrentTaskAsError, message, error);
            }
        }
    }
}
