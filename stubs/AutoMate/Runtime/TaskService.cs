// Stand-in for the host's task service: runs task files step by step through a plugin's runtime.
// A task file is <Task> with one element per step; the root may carry Id, Password and Enabled,
// which the managed-task server uses. The managed tasks are the task files in the folder of the
// task being run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using AutoMate.Plugins.Utilities.VBScript;

namespace AutoMate.Plugins.Runtime
{
    public class TaskService
    {
        private readonly object logLock = new object();
        private readonly List<TaskInstance> running = new List<TaskInstance>();

        public TaskService(AmRuntime plugin)
        {
            Plugin = plugin;
        }

        public AmRuntime Plugin { get; }

        /// <summary>Where the log is written while tasks run.</summary>
        public TextWriter Out { get; set; } = TextWriter.Null;

        public List<string> LogLines { get; } = new List<string>();

        public bool IsShutDown { get; private set; }

        /// <summary>Runs a task file and returns the ended task; its Error tells why it failed.</summary>
        public TaskInstance Run(string taskFile)
        {
            var task = new TaskInstance(this, Path.GetFullPath(taskFile));
            lock (running)
                running.Add(task);
            task.Run();
            lock (running)
                running.Remove(task);
            return task;
        }

        /// <summary>Aborts the running tasks: their steps see IsTaskAborting and TaskAborting, and no further step runs.</summary>
        public void Abort()
        {
            lock (running)
                running.ForEach(t => t.Abort());
        }

        internal void Log(string line)
        {
            lock (logLock)
            {
                LogLines.Add(line);
                Out.WriteLine(line);
            }
        }

        internal void Shutdown(bool endTasks)
        {
            IsShutDown = true;
        }

        internal ManagedTask ManagedTaskOfFile(string folder, string file)
        {
            string path = Path.GetFullPath(Path.Combine(folder, file));
            if (!File.Exists(path))
                throw new CannotStartTaskException(string.Format("The task file {0} does not exist.", path));
            return new ManagedTask(path);
        }

        /// <summary>The managed task of that name or Id in the folder, or null.</summary>
        internal ManagedTask FindManagedTask(string folder, string nameOrId)
        {
            if (string.IsNullOrEmpty(nameOrId))
                return null;
            return Directory.GetFiles(folder, "*.xml").Select(f => new ManagedTask(f)).FirstOrDefault(t => t.IsTask
                && (string.Equals(t.Name, nameOrId, StringComparison.OrdinalIgnoreCase) || string.Equals(t.Id, nameOrId, StringComparison.OrdinalIgnoreCase)));
        }

        internal ManagedTask FindManagedTaskOrFail(string folder, string nameOrId)
        {
            ManagedTask task = FindManagedTask(folder, nameOrId);
            if (task == null)
                throw new CannotStartTaskException(string.Format("There is no managed task {0}.", nameOrId));
            return task;
        }

        /// <summary>Runs a task as a subtask and waits for it; its error becomes the caller's.</summary>
        internal void RunSubtask(ManagedTask task, string password)
        {
            if (!task.Enabled)
                throw new AutoMateException(string.Format("The task {0} is disabled.", task.Name));
            task.CheckPassword(password);
            Log("Starting task " + task.Name);
            TaskInstance run = Run(task.File);
            if (run.Error != null)
                throw run.Error;
        }
    }

    /// <summary>A task file as the managed-task server sees it.</summary>
    internal class ManagedTask
    {
        private readonly XDocument document;

        public ManagedTask(string file)
        {
            File = file;
            try
            {
                document = XDocument.Load(file);
            }
            catch (System.Xml.XmlException)
            {
                document = null;
            }
        }

        public string File { get; }
        public string Name => Path.GetFileNameWithoutExtension(File);
        public bool IsTask => document?.Root?.Name == "Task";
        public string Id => (string)document.Root.Attribute("Id") ?? Name;
        public string Password => (string)document.Root.Attribute("Password");

        public void CheckPassword(string password)
        {
            if (!string.IsNullOrEmpty(Password) && Password != password)
                throw new AutoMateException(string.Format("The password of task {0} is wrong.", Name));
        }

        public bool Enabled
        {
            get { return !string.Equals((string)document.Root.Attribute("Enabled"), "false", StringComparison.OrdinalIgnoreCase); }
            set
            {
                document.Root.SetAttributeValue("Enabled", value ? "true" : "false");
                document.Save(File);
            }
        }
    }

    /// <summary>One run of a task file: its variables, sessions and script code.</summary>
    public class TaskInstance
    {
        [ThreadStatic]
        internal static TaskInstance Current;

        private readonly Dictionary<string, Dictionary<string, IDisposable>> sessions = new Dictionary<string, Dictionary<string, IDisposable>>(StringComparer.OrdinalIgnoreCase);
        private bool stopped;
        private ServerConnection server;

        internal TaskInstance(TaskService service, string file)
        {
            Service = service;
            File = file;
            Script = new ScriptEngine(Variables);
        }

        public TaskService Service { get; }
        public string File { get; }
        public string Folder => Path.GetDirectoryName(File);
        public Variables Variables { get; } = new Variables();

        /// <summary>Why the task failed; null when it ended well.</summary>
        public Exception Error { get; private set; }

        internal ScriptEngine Script { get; }
        internal ServerConnection Server => server ?? (server = new ServerConnection(this));
        internal ActivityRuntime Step { get; set; }
        internal bool IsAborting { get; private set; }

        internal Dictionary<string, IDisposable> SessionsOf(string action)
        {
            Dictionary<string, IDisposable> list;
            if (!sessions.TryGetValue(action, out list))
                sessions[action] = list = new Dictionary<string, IDisposable>(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        internal void Run()
        {
            try
            {
                XElement root = XDocument.Load(File).Root;
                foreach (XElement step in root.Elements())
                {
                    if (stopped || Service.IsShutDown)
                        break;
                    if (IsAborting)
                        throw new AmAbortException();
                    Service.Plugin.RunStep(this, step);
                }
            }
            catch (Exception e)
            {
                Error = e;
            }
            foreach (IDisposable session in sessions.Values.SelectMany(s => s.Values))
                session.Dispose();
        }

        /// <summary>Ends the task after the running step; with an error the task fails with it.</summary>
        internal void Stop(Exception error)
        {
            stopped = true;
            Error = error;
        }

        internal void Abort()
        {
            IsAborting = true;
            Step?.RaiseTaskAborting();
        }

        /// <summary>Replaces each %expr% by the value of that variable, or else of that BASIC expression; %% is a %.</summary>
        internal string Expand(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            var result = new StringBuilder();
            int at = 0;
            while (at < text.Length)
            {
                int start = text.IndexOf('%', at);
                int end = start < 0 ? -1 : text.IndexOf('%', start + 1);
                if (end < 0)
                {
                    result.Append(text, at, text.Length - at);
                    break;
                }
                result.Append(text, at, start - at);
                string expression = text.Substring(start + 1, end - start - 1);
                if (expression.Length == 0)
                    result.Append('%');
                else if (Variables.Exists(expression))
                    result.Append(Variables.ToText(Variables.Get(expression)));
                else
                    result.Append(Variables.ToText(Script.Evaluate(expression)));
                at = end + 1;
            }
            return result.ToString();
        }
    }
}
