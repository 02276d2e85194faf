/*
 * Runs two automation activities, shutting down the task service and writing a message to the
 * system log. Each runtime casts the step's binder to its own binder type, reads the configured
 * values and passes them to helpers inherited from ActivityRuntime.
 */
using AutoMate.Plugins.Advanced.Activities.AutoMateActions;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Binders.AutoMateActions;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Advanced;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.AutoMateActions
{
    [ActivityRuntime(Executes = typeof(ShutdownAutoMateActivity))]
    public class ShutdownAutoMateRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // The cast throws InvalidCastException if the step carries any other binder type.
            ShutdownAutoMateBinder binder = (ShutdownAutoMateBinder)args.Binder;

            // Get any embedded binder values.
            bool endTasks = binder.EndTasks;

            // The shutdown is logged first, then the binder's end-tasks flag is passed through
            // unchanged.
            Log(AutoMate.Resources.Plugins.Advanced.R.ActivityShutdownTaskService);
            ShutdownTaskService(endTasks);
        }
    }

    [ActivityRuntime(Executes = typeof(WriteToLogActivity))]
    public class WriteToLogRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            WriteToLogBinder binder = (WriteToLogBinder)args.Binder;
            string logmessage = binder.RLog;
            // Both VERBOSE and INFORMATIONAL map to InfoMessage, ERROR maps to ErrorMessage and
            // EMERGENCY maps to CriticalMessage. Any other level logs nothing.
            if (binder.LoggingLevel == LoggingLevel.VERBOSE)
            {
                LogSystemMessage(LogType.InfoMessage, logmessage);

            }
            if (binder.LoggingLevel == LoggingLevel.INFORMATIONAL)
            {
                LogSystemMessage(LogType.InfoMessage, logmessage);

            }
            if (binder.LoggingLevel == LoggingLevel.ERROR)
            {
                LogSystemMessage(LogType.ErrorMessage, logmessage);

            }
            if (binder.LoggingLevel == LoggingLevel.EMERGENCY)
            {
                LogSystemMessage(LogType.CriticalMessage, logmessage);

            }

        }
    }
}
