// Stand-in for the host's plugin SDK: the attributes, arguments and exceptions of a step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>Marks a runtime class with the activity (step type) it executes.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityRuntimeAttribute : Attribute
    {
        public System.Type Executes { get; set; }
    }

    /// <summary>Ties a plugin's runtime to the class that defines the plugin.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public System.Type DefinedBy { get; set; }
    }

    public class AbortEventArgs : EventArgs { }

    /// <summary>Raised when a step ends because its task is being aborted.</summary>
    public class AmAbortException : Exception
    {
        public AmAbortException() : base("The task was aborted.") { }
    }

    /// <summary>Raised when a subtask can't be started, e.g. because its task file is missing.</summary>
    public class CannotStartTaskException : Exception
    {
        public CannotStartTaskException(string message) : base(message) { }
    }

    /// <summary>What a step is run with: its bound settings, its child items and its session.</summary>
    public class ExecuteArgs
    {
        public ExecuteArgs(Binder binder, AmlParam parameters, string sessionName)
        {
            Binder = binder;
            Parameters = parameters;
            SessionName = sessionName;
        }

        public Binder Binder { get; }
        public AmlParam Parameters { get; }
        public string SessionName { get; }
    }

    /// <summary>The items given as child elements of a step.</summary>
    public class AmlParam
    {
        private readonly List<object> items;

        public AmlParam(List<object> items)
        {
            this.items = items;
        }

        public IEnumerable<T> GetObjects<T>()
        {
            return items.OfType<T>();
        }
    }

    /// <summary>
    /// Base of a step's settings. Plain properties hold the step's raw text; the binders' R...
    /// properties resolve it through the running step.
    /// </summary>
    public abstract class Binder
    {
        internal ActivityRuntime Step { get; set; }

        /// <summary>The value with its %...% expressions expanded by the running step.</summary>
        public string RFilter(string value, string propertyName)
        {
            return Step == null || value == null ? value : Step.Expand(value);
        }

        /// <summary>The resolved value as a whole number; empty gives 0.</summary>
        public int RFilterInt(string value, string propertyName)
        {
            string text = RFilter(value, propertyName);
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            int number;
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                throw new AutoMateException(string.Format("{0} must be a whole number, not '{1}'.", propertyName, text));
            return number;
        }
    }
}
