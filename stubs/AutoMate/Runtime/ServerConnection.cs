// Stand-in for the host's management server, reached by the plugin's AutoMateManager. It serves the
// managed tasks of the running task's folder: backups, enabling and disabling, and runs. Requests
// to enable, disable or run wait until the task pumps its messages. Each action is logged.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AutoMate.Constructs.v11;

namespace AutoMate.Plugins.Runtime
{
    public class ServerConnection
    {
        private readonly TaskInstance task;
        private readonly Queue<Action> pending = new Queue<Action>();

        internal ServerConnection(TaskInstance task)
        {
            this.task = task;
        }

        /// <summary>The connection of the task whose step is running.</summary>
        public static ServerConnection Open()
        {
            if (TaskInstance.Current == null)
                throw new AutoMateException("No task is running, so there is no server to connect to.");
            return TaskInstance.Current.Server;
        }

        /// <summary>Writes a zip of the managed task files and/or the folder's constants.xml.</summary>
        public void RequestBackup(bool backupTasks, bool includeConstants, string archiveFile)
        {
            var files = new List<string>();
            if (backupTasks)
                files.AddRange(Directory.GetFiles(task.Folder, "*.xml").Where(f => new ManagedTask(f).IsTask));
            string constants = Path.Combine(task.Folder, "constants.xml");
            if (includeConstants && File.Exists(constants))
                files.Add(constants);
            using (var archive = new ZipArchive(new FileStream(archiveFile, FileMode.Create), ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    using (Stream entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                    {
                        byte[] data = File.ReadAllBytes(file);
                        entry.Write(data, 0, data.Length);
                    }
                }
            }
            task.Service.Log(string.Format("Server: backup of {0} file(s) written to {1}", files.Count, archiveFile));
        }

        public void RequestEnabledChanged(IEnumerable<ManagedObjectAccessRequestConstruct> requests, bool enable)
        {
            foreach (ManagedObjectAccessRequestConstruct request in requests.ToList())
            {
                pending.Enqueue(() =>
                {
                    ManagedTask managed = task.Service.FindManagedTaskOrFail(task.Folder, request.ID);
                    managed.CheckPassword(request.Password);
                    managed.Enabled = enable;
                    task.Service.Log(string.Format("Server: task {0} {1}", managed.Name, enable ? "enabled" : "disabled"));
                });
            }
        }

        public void RequestRun(string taskId, string password)
        {
            pending.Enqueue(() =>
            {
                ManagedTask managed = task.Service.FindManagedTaskOrFail(task.Folder, taskId);
                task.Service.Log("Server: running task " + managed.Name);
                task.Service.RunSubtask(managed, password);
            });
        }

        /// <summary>Handles the pending requests; the first that fails ends the pumping with its error.</summary>
        internal void Pump()
        {
            while (pending.Count > 0)
            {
                Action request = pending.Dequeue();
                try
                {
                    request();
                }
                catch
                {
                    pending.Clear();
                    throw;
                }
            }
        }
    }
}
