// Stand-in for the host's plugin SDK: the base class of every step's runtime. Each member works on
// the task that runs the step (its variables, sessions, log, script engine and managed tasks).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace AutoMate.Plugins.Runtime
{
    public abstract class ActivityRuntime
    {
        internal TaskInstance Task { get; set; }

        /// <summary>The sessions' action: "am" and the step's group in lower case, e.g. "amtype".</summary>
        internal string Action { get; set; }

        /// <summary>Set by OnError="continue" on the step: muffled errors are logged and the task goes on.</summary>
        internal bool ContinueOnError { get; set; }

        protected abstract void ExecuteStep(ExecuteArgs args);

        internal void Execute(ExecuteArgs args)
        {
            ExecuteStep(args);
        }

        internal string Expand(string text)
        {
            return Task.Expand(text);
        }

        public int Progress { get; set; }

        public bool IsTaskAborting
        {
            get { return Task.IsAborting; }
        }

        public event EventHandler<AbortEventArgs> TaskAborting;

        internal void RaiseTaskAborting()
        {
            TaskAborting?.Invoke(this, new AbortEventArgs());
        }

        protected void Log(string message, params object[] args)
        {
            Task.Service.Log(args == null || args.Length == 0 ? message : string.Format(message, args));
        }

        protected void LogSystemMessage(LogType type, string message)
        {
            Task.Service.Log(string.Format("[System {0}] {1}", type, message));
        }

        protected void WriteToWindowsEventLog(LogType type, string message)
        {
            Task.Service.Log(string.Format("[Event log {0}] {1}", type, message));
        }

        /// <summary>Runs an action that throws a step's error: with OnError="continue" the error is logged and the step goes on.</summary>
        protected void Muffle(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e) when (ContinueOnError)
            {
                Task.Service.Log("Error ignored: " + e.Message);
            }
        }

        protected string ExpandAutoMateString(string text)
        {
            return Task.Expand(text);
        }

        protected string GetCredentialValue(string value)
        {
            return Task.Expand(value);
        }

        #region Variables

        protected void UpdateVariable(string name, object value, bool declareMember = true, bool hasValue = true, bool expand = false)
        {
            Task.Variables.Set(name, expand ? Task.Expand(Convert.ToString(value, CultureInfo.InvariantCulture)) : value);
        }

        protected string GetVariableValueString(string name)
        {
            return Task.Variables.Exists(name) ? ConvertResultObjectToString(Task.Variables.Get(name)) : null;
        }

        protected object GetVariableValueObject(string name)
        {
            return Task.Variables.Get(name);
        }

        protected bool VariableExists(string name)
        {
            return Task.Variables.Exists(name);
        }

        protected int GetArrayUpperBound(string name, int dimension)
        {
            return Task.Variables.UpperBound(name, dimension);
        }

        protected int GetArrayDimensions(string name)
        {
            return Task.Variables.Get(name) is Array array ? array.Rank : 0;
        }

        protected void CreateArray(string name, string value, int x, int y, int z)
        {
            Task.Variables.CreateArray(name, value, x, y, z);
        }

        protected void CreateDatasetDotNet(string name, DataSet dataSet, bool flag)
        {
            Task.Variables.Set(name, dataSet);
        }

        protected void DeclareMembers(string name, System.Type type, int rows, int columns, int depth, Dictionary<string, string> arrayMembers, bool flag = false)
        {
            Task.Variables.DeclareMembers(name, type, rows, arrayMembers);
        }

        /// <summary>
        /// Records "(count)" under prefix.key for every list of a JavaScriptSerializer dictionary,
        /// going into nested dictionaries and into the items of lists as prefix.key(i).
        /// </summary>
        protected Dictionary<string, string> DisplayDictionary(Dictionary<string, object> source, Dictionary<string, string> target, string prefix)
        {
            foreach (var pair in source)
            {
                string key = prefix + "." + pair.Key;
                if (pair.Value is Dictionary<string, object> child)
                {
                    DisplayDictionary(child, target, key);
                }
                else if (pair.Value is System.Collections.IList list)
                {
                    target[key] = "(" + list.Count + ")";
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] is Dictionary<string, object> item)
                            DisplayDictionary(item, target, key + "(" + i + ")");
                    }
                }
            }
            return target;
        }

        protected string ConvertResultObjectToString(object value)
        {
            return Variables.ToText(value);
        }

        public static bool IsPrimitive(System.Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }

        #endregion

        #region Sessions

        protected void AddSession(string name, IDisposable session, bool replace)
        {
            Dictionary<string, IDisposable> sessions = Task.SessionsOf(Action);
            if (sessions.ContainsKey(name) && !replace)
                throw new ArgumentException(string.Format("A session named '{0}' already exists.", name));
            sessions[name] = session;
        }

        protected IDisposable GetSession(string name)
        {
            IDisposable session;
            if (!Task.SessionsOf(Action).TryGetValue(name, out session))
                throw new AutoMateException(string.Format("Session '{0}' does not exist.", name));
            return session;
        }

        protected bool ContainsSession(string name)
        {
            return Task.SessionsOf(Action).ContainsKey(name);
        }

        protected void RemoveSession(string name)
        {
            GetSession(name).Dispose();
            Task.SessionsOf(Action).Remove(name);
        }

        protected Dictionary<string, IDisposable> GetSessionsOfAction(string actionName)
        {
            return new Dictionary<string, IDisposable>(Task.SessionsOf(actionName), StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #region Tasks and the task service

        protected void StopTask(StopMode mode, string message, int error)
        {
            Task.Stop(mode == StopMode.CurrentTaskAsError ? new AutoMateException(message) : null);
        }

        protected void ShutdownTaskService(bool endTasks)
        {
            Task.Service.Shutdown(endTasks);
        }

        protected string GetManagedTaskId(string managedTask)
        {
            ManagedTask task = Task.Service.FindManagedTask(Task.Folder, managedTask);
            return task == null ? string.Empty : task.Id;
        }

        protected void PumpMessages()
        {
            Task.Server.Pump();
        }

        protected void StartSubtaskUsingTaskFile(string file, string password)
        {
            Task.Service.RunSubtask(Task.Service.ManagedTaskOfFile(Task.Folder, file), password);
        }

        protected void StartSubtaskUsingId(string id, string password)
        {
            Task.Service.RunSubtask(Task.Service.FindManagedTaskOrFail(Task.Folder, id), password);
        }

        protected void StartSubtaskUsingManagedTaskName(string name, string password)
        {
            Task.Service.RunSubtask(Task.Service.FindManagedTaskOrFail(Task.Folder, name), password);
        }

        #endregion

        #region BASIC scripts

        protected void RegisterVBAReference(string line)
        {
            Task.Script.RegisterReference(line);
        }

        protected void RegisterCLSModule(string module)
        {
            Task.Script.RegisterModule(module);
        }

        protected void RegisterScriptMethod(string code)
        {
            Task.Script.RegisterCode(code);
        }

        protected void ExecuteScript(string code)
        {
            Task.Script.Run(code);
        }

        #endregion
    }
}
