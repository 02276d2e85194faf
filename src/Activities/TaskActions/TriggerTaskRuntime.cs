/*
 * Asks the task manager to run a managed task, identified by name, along with the binder's
 * password. The name is resolved to an ID first. An empty ID is reported as TaskFileDoesNotExist
 * with the R.MissingTask text. Otherwise the manager connection is opened and the run is
 * requested, and failures become TaskFailure with the original message.
 */
using System;
using System.Threading;
using AutoMate.Constructs.v11;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.TaskActions;
using AutoMate.Plugins.Advanced.Binders.TaskActions;
using AutoMate.Plugins.Advanced.OperationManager;
using AutoMate.Resources.Plugins.Advanced;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.TaskActions
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.TaskActions.TriggerTaskActivity))]
    public class TriggerTaskRuntime : ActivityRuntime
    {
        /// <summary>
        /// Created in the constructor; each run opens its connection before sending.
        /// </summary>
        private AutoMateManager AutomateManager;

        public TriggerTaskRuntime()
        {
            AutomateManager = new AutoMateManager();
        }

        protected override void ExecuteStep(ExecuteArgs args)
        {
            TriggerTaskBinder binder = (TriggerTaskBinder)args.Binder;

            var managedTask = binder.RManagedTask;
            var password = binder.TaskPassword;

            Log(R.ActivityRunningTriggeringTask, managedTask);
            var taskId = GetManagedTaskId(managedTask);

            // If Muffle swallows this error, the step ends without a run request.
            if (string.IsNullOrEmpty(taskId))
            {
                Muffle(() => 
                {
                    throw new ActivityException(AutomateActionErrors.TaskFileDoesNotExist, R.MissingTask);
                });
                return;
            }

            try
            {
                AutomateManager.OpenConnection();
                AutomateManager.RequestTaskRun(taskId, password);
                // The fixed 250 ms pause and PumpMessages run before the step returns; nothing
                // from the run request is read back here.
                Thread.Sleep(250);
                PumpMessages();
            }
            catch (Exception e)
            {
                Muffle(() => 
                {
                    throw new ActivityException(AutomateActionErrors.TaskFailure, e.Message);
                });
            }
        }
    }
}
