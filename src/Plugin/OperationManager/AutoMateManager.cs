/*
 * Passes backup, enable and disable, and run requests for tasks to a ServerConnection.
 */
using System.Collections.Generic;
using AutoMate.Constructs.v11;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.OperationManager
{
    /// <summary>Sends the task actions' requests to the management server.</summary>
    public class AutoMateManager
    {
        private ServerConnection connection;

        /// <summary>
        /// Must be called first: each request method uses the connection it sets, which is null
        /// until then.
        /// </summary>
        public void OpenConnection()
        {
            connection = ServerConnection.Open();
        }

        public void RequestDataBackup(bool backupTasks, bool includeConstants, string fileName)
        {
            connection.RequestBackup(backupTasks, includeConstants, fileName);
        }

        public void RequestTaskEnabledChanged(List<ManagedObjectAccessRequestConstruct> requests, bool enable)
        {
            connection.RequestEnabledChanged(requests, enable);
        }

        public void RequestTaskRun(string taskId, string password)
        {
            connection.RequestRun(taskId, password);
        }
    }
}
