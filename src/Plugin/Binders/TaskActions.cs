/*
 * Holds the settings of the Task Actions steps.
 */
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Binders.TaskActions
{
    public class CallFunctionBinder : Binder
    {
        public string FunctionName { get; set; }
        public string RFunctionName => RFilter(FunctionName, nameof(FunctionName));
        public string ResultVariable { get; set; }
    }

    public enum EnableDisable
    {
        Enable,
        Disable
    }

    public class EnableDisableTaskBinder : Binder
    {
        /// <summary>
        /// Several of these steps name a task by ManagedTask with a TaskPassword beside it; Start
        /// Task also has a TaskFile, and TaskColumns has one member for each.
        /// </summary>
        public string ManagedTask { get; set; }
        public string RManagedTask => RFilter(ManagedTask, nameof(ManagedTask));
        public EnableDisable EnableDisable { get; set; }
        public string TaskPassword { get; set; }
    }

    public enum TaskColumns
    {
        TaskFile,
        TaskName
    }

    public class StartTaskBinder : Binder
    {
        public TaskColumns TaskColumns { get; set; }
        public string TaskFile { get; set; }
        public string RTaskFile => RFilter(TaskFile, nameof(TaskFile));
        public string ManagedTask { get; set; }
        public string RManagedTask => RFilter(ManagedTask, nameof(ManagedTask));
        public string TaskPassword { get; set; }
    }

    /// <summary>
    /// Same names in the same order as AutomateStopMode, but numbered 0, 1 and 2 here, not by
    /// StopMode's values.
    /// </summary>
    public enum StopTaskColumns
    {
        CurrentTask,
        AllTaskInstance,
        CurrentTaskAsError
    }

    public class StopTaskBinder : Binder
    {
        public StopTaskColumns StopTaskColumns { get; set; }
        public string CustomeError { get; set; }
        /// <summary>
        /// Parses the CustomeError text with RFilterInt on each read; CustomeErrorText has no R
        /// form.
        /// </summary>
        public int RCustomeError => RFilterInt(CustomeError, nameof(CustomeError));
        public string CustomeErrorText { get; set; }
    }

    public class TriggerTaskBinder : Binder
    {
        public string ManagedTask { get; set; }
        public string RManagedTask => RFilter(ManagedTask, nameof(ManagedTask));
        public string TaskPassword { get; set; }
    }
}
