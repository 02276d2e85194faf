using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.MachineLearning;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Advanced;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.MachineLearning
{
    /// <summary>
    /// Close Model Activity runtime implementation
    /// </summary>
    [ActivityRuntime(Executes = typeof(CloseModelActivity))]
    public class CloseModelRuntime : ActivityRuntime
    {
        /// <summary>
        /// Execution step for the Close Model activity
        /// </summary>
        /// <param name="args">Holds parameters and binding information</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var session = args.SessionName;

            Progress = 30;
            Log(R.ActivityRunningMLCloseModel, session);
            // Only the session named by the step is closed; the model client it holds is no longer
            // reachable through that name.
            RemoveSession(session);
            Progress = 90;
        }
    }
}
