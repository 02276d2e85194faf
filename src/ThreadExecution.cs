using AutoMate.Plugins.Runtime;
using System;

namespace AutoMate.Plugins.Advanced.Runtime
{
    public class ThreadExecution
    {
        public delegate void Function();

        /// <summary>
        /// Helper method to perform an action on a separate thread
        /// </summary>
        /// <param name="function">Parameterless method</param>
        /// <param name="activityRuntime">Activity runtime object.
        /// Used to detect task abort and abort thread, and to update
        /// progress when applicable</param>
        public static void Execute(Function function, ActivityRuntime activityRuntime)
        {
            // The worker sets this flag in finally, so the polling loop ends whether the function
            // returns or throws.
            bool threadEnded = false;
            Exception threadException = null;
            System.Threading.Thread thread =
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        function();
                    }
                    catch (Exception ex)
                    {
                        threadException = ex;
                    }
                    finally
                    {
                        threadEnded = true;
                    }
                });
            // Progress moves one step per 100 ms poll and stops rising at 80, so a long call
            // reaches 80 after about eight seconds.
            thread.Start();
            while (!threadEnded)
            {
                System.Threading.Thread.Sleep(100);
                if (activityRuntime.Progress < 80)
                {
                    // increment progress every 100 ms
                    activityRuntime.Progress += 1;
                }
                if (activityRuntime.IsTaskAborting)
                {
                    // An aborted task aborts the worker thread and raises AmAbortException instead
                    // of waiting for the function to finish.
                    thread.Abort();
                    throw new AmAbortException();
                }
            }
            // An exception from the worker is rethrown on the calling thread once the worker has
            // ended.
            if (threadException != null)
            {
                throw threadException;
            }
        }
    }
}
