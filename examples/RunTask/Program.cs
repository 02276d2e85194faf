using System;
using AutoMate.Plugins.Advanced.Runtime;
using AutoMate.Plugins.Runtime;

namespace RunTask
{
    /// <summary>
    /// Does the host's part: runs a task file through the task service with the plugin's runtime,
    /// printing the log as it goes and then every variable.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: mono RunTask.exe task.xml");
                return 2;
            }
            var service = new TaskService(new AdvancedPluginRuntime()) { Out = Console.Out };
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                service.Abort();
            };
            TaskInstance task = service.Run(args[0]);
            foreach (string line in task.Variables.Lines())
                Console.WriteLine(line);
            if (service.IsShutDown)
                Console.WriteLine("The task service was shut down.");
            if (task.Error != null)
            {
                Console.Error.WriteLine("The task failed: " + task.Error.Message);
                return 1;
            }
            return 0;
        }
    }
}
