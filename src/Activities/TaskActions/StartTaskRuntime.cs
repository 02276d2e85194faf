/*
 * Starts a subtask, choosing how to find it from the product mode and the binder. In BPA mode the
 * task file is always used. Otherwise TaskColumns picks either a task file or a managed task name,
 * and the two cases are tested independently. Each start call sits in its own try block, and
 * failures are turned into ActivityExceptions passed to Muffle.
 */
using System;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Binders.TaskActions;
using AutoMate.Plugins.Advanced.OperationManager;
using AutoMate.Resources.Plugins.Advanced;
using AutoMate.Plugins.Runtime;
using AutoMate.Utilities.v11;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.TaskActions
{
    [ActivityRuntime(Executes = typeof(AutoMate.Plugins.Advanced.Activities.TaskActions.StartTaskActivity))]
    public class StartTaskRuntime : ActivityRuntime
    {
        private AutoMateManager AutomateManager;

        public StartTaskRuntime()
        {
            AutomateManager = new AutoMateManager();
        }

        protected override void ExecuteStep(ExecuteArgs args)
        {
            StartTaskBinder binder = (StartTaskBinder)args.Binder;

            string taskPassword = binder.TaskPassword;

            // In BPA mode TaskColumns is not consulted, and any exception, whatever its kind,
            // becomes CannotStartProcess with the original message.
            if (InfoManager.IsBPA)
            {
                string file = binder.RTaskFile;
                Log(R.StartTask_f, file);
                try
                {
                    StartSubtaskUsingTaskFile(file, taskPassword);
                }

                catch (Exception ex)
                {
                    Muffle(() =>
                    {
                        throw new ActivityException(AutomateActionErrors.CannotStartProcess, ex.Message);
                    });
                }
            }

            else
            {
                // TaskFile and TaskName are checked as separate ifs; outside BPA mode, a value
                // that is neither of them leaves the step doing nothing.
                if (binder.TaskColumns == TaskColumns.TaskFile)
                {
                    string file = binder.RTaskFile;
                    Log(R.StartTask_f, file);

                    try
                    {
                        StartSubtaskUsingTaskFile(file, taskPassword);
                    }
                    catch (CannotStartTaskException)
                    {
                        {
                            // CannotStartTaskException is caught before the general handler and
                            // reported as a missing task file, with the file path in the text
                            // instead of the exception message.
                            var errorText = string.Format(R.TaskFileDoesNotExist, file);
                            Muffle(() =>
                            {
                                throw new ActivityException(AutomateActionErrors.TaskFileDoesNotExist, errorText);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure keeps the original exception message under
                        // CannotStartProcess.
                        Muffle(() =>
                        {
                            throw new ActivityException(AutomateActionErrors.CannotStartProcess, ex.Message);
                        });
                    }
                }

                if (binder.TaskColumns == TaskColumns.TaskName)
                {
                    var rManagedTask = binder.RManagedTask;

                    string managedTaskId = string.Empty;

                    if (string.IsNullOrEmpty(managedTaskId) &&
                        string.IsNullOrEmpty(rManagedTask))
                    {
                        var errorText = string.Format(R.NoSuchTaskName, rManagedTask);
                        // If Muffle swallows the error, the step ends without starting a task.
                        Muffle(() =>
                        {
                            throw new ActivityException(AutomateActionErrors.TaskFileDoesNotExist, errorText);
                        });
                        return;
                    }

                    try
                    {
                        // A non-empty ID takes priority over the name; otherwise the managed task
                        // is started by its name, with the same password in both cases.
                        if (!string.IsNullOrEmpty(managedTaskId)) StartSubtaskUsingId(managedTaskId, taskPassword);
                        else StartSubtaskUsingManagedTaskName(rManagedTask, taskPassword);
                    }
                    catch (Exception ex)
                    {
                        Muffle(() =>
                        {
                            throw new ActivityException(AutomateActionErrors.CannotStartProcess, ex.Message);
                        });
                    }
                }
            }
            
        }
    }
}
