// Stand-in for the host's plugin SDK: the base of a plugin's runtime, which runs the plugin's steps.
// A step element <Group.Name .../> is found as the activity Name + "Activity" in a namespace ending
// in ".Activities.Group", its runtime by [ActivityRuntime(Executes = ...)], and its binder as the
// class Name + "Binder" in the matching ".Binders.Group" namespace.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace AutoMate.Plugins.Runtime
{
    public class AmRuntime
    {
        private System.Type[] types;
        private string loadErrors = string.Empty;

        // The plugin's types; classes that can't load here (such as WPF ones under Mono) are left out.
        private System.Type[] Types
        {
            get
            {
                if (types == null)
                {
                    try
                    {
                        types = GetType().Assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        types = e.Types.Where(t => t != null).ToArray();
                        loadErrors = string.Join(" ", e.LoaderExceptions.Select(l => l.Message).Distinct());
                    }
                }
                return types;
            }
        }

        internal void RunStep(TaskInstance task, XElement step)
        {
            string name = step.Name.LocalName;
            int dot = name.LastIndexOf('.');
            string group = name.Substring(0, Math.Max(dot, 0));
            string activity = name.Substring(dot + 1);

            System.Type activityType = Types.FirstOrDefault(t => t.Name == activity + "Activity" && t.Namespace != null && t.Namespace.EndsWith(".Activities." + group));
            if (activityType == null)
                throw new AutoMateException(string.Format("Unknown step {0}.", name));
            System.Type runtimeType = Types.FirstOrDefault(t => t.GetCustomAttributes<ActivityRuntimeAttribute>(false).Any(a => a.Executes == activityType));
            ActivityRuntime runtime;
            try
            {
                runtime = (ActivityRuntime)Create(runtimeType ?? throw new TypeLoadException(loadErrors));
            }
            catch (TypeLoadException e)
            {
                throw new AutoMateException(string.Format("The runtime of step {0} can't be loaded here: {1}", name, e.Message));
            }
            System.Type binderType = activityType.Assembly.GetType(activityType.Namespace.Replace(".Activities.", ".Binders.") + "." + activity + "Binder");
            runtime.Task = task;
            runtime.Action = "am" + group.ToLowerInvariant();
            runtime.ContinueOnError = string.Equals((string)step.Attribute("OnError"), "continue", StringComparison.OrdinalIgnoreCase);

            var binder = binderType == null ? null : (Binder)Create(binderType);
            if (binder != null)
                binder.Step = runtime;
            var items = new List<object>();
            Bind(binder, step, name, "OnError", "SessionName");
            foreach (XElement child in step.Elements())
            {
                PropertyInfo list = binderType?.GetProperties().FirstOrDefault(p => p.PropertyType.IsGenericType
                    && p.PropertyType.GetGenericArguments()[0].Name == child.Name.LocalName);
                if (list == null)
                    throw new AutoMateException(string.Format("Step {0} takes no {1} items.", name, child.Name.LocalName));
                object item = Create(list.PropertyType.GetGenericArguments()[0]);
                Bind(item, child, name);
                ((IList)list.GetValue(binder)).Add(item);
                items.Add(item);
            }

            TaskInstance previous = TaskInstance.Current;
            TaskInstance.Current = task;
            task.Step = runtime;
            try
            {
                runtime.Execute(new ExecuteArgs(binder, new AmlParam(items), (string)step.Attribute("SessionName")));
            }
            finally
            {
                task.Step = null;
                TaskInstance.Current = previous;
            }
        }

        // Sets the properties of a binder or item from the element's attributes, by name, ignoring case.
        private static void Bind(object target, XElement element, string step, params string[] hostAttributes)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                string key = attribute.Name.LocalName;
                PropertyInfo property = target?.GetType().GetProperties().FirstOrDefault(p => p.CanWrite && string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
                if (property != null)
                    property.SetValue(target, Convert(attribute.Value, property.PropertyType));
                else if (!hostAttributes.Contains(key))
                    throw new AutoMateException(string.Format("Step {0} has no setting {1}.", step, key));
            }
        }

        private static object Convert(string text, System.Type type)
        {
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static object Create(System.Type type)
        {
            try
            {
                return Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
