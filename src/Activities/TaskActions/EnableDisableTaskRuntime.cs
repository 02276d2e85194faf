/*
 * Enables or disables a managed task by its name. The binder supplies the task, the enable or
 * disable choice and the password, and GetManagedTaskId turns the name into an ID. The
 * AutoMateManager connection then carries a single access request along with the new state. Any
 * failure while sending is reported as a TaskFailure with a fixed no-response text.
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
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.TaskActions.EnableDisableTaskActivity))]
    public class EnableDisableTaskRuntime : ActivityRuntime
    {
        /// <summary>
        /// One manager per runtime instance, created in the constructor; ExecuteStep opens its
        /// connection on each run before sending.
        /// </summary>
        private AutoMateManager AutomateManager;

        private string id = string.Empty;
        private string file = string.Empty;
        private string password = string.Empty;
        private bool enable = false;

        public EnableDisableTaskRuntime()
        {
            AutomateManager = new AutoMateManager();
        }

        protected override void ExecuteStep(ExecuteArgs args)
        {
            EnableDisableTaskBinder binder = (EnableDisableTaskBinder)args.Binder;

            string managedTask = binder.RManagedTask;
            file = managedTask;

            if (binder.EnableDisable == EnableDisable.Enable)
            {
                enable = true;
                Log(R.ActivityRunningEnableTask, managedTask);
            }
            else
            {
                enable = false;
                Log(R.ActivityRunningDisableTask, managedTask);
            }

            password = binder.TaskPassword;

            // The request pairs this ID with the task password, and the list passed to the manager
            // holds exactly this one request.
            var taskId = GetManagedTaskId(managedTask);

            var request = new ManagedObjectAccessRequestConstruct();
            request.ID = taskId;
            request.Password = password;
            var requests = new System.Collections.Generic.List<ManagedObjectAccessRequestConstruct>();
            requests.Add(request);

            try
            {
                AutomateManager.OpenConnection();
                AutomateManager.RequestTaskEnabledChanged(requests, enable);
                // Waits a fixed 250 ms and then pumps messages before the step returns; nothing
                // from the request is read back here.
                Thread.Sleep(250);
                PumpMessages();
            }
            catch (Exception)
            {
                // The caught exception's message is dropped, so every failure in the try block
                // becomes the same TaskFailure with R.noResponse.
                Muffle(() =>
                {
                    throw new ActivityException(AutomateActionErrors.TaskFailure, R.noResponse);
                });
            }
        }
    }
}
