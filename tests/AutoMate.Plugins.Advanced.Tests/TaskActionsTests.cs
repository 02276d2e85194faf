/*
 * Tests task-control steps against managed tasks the runner finds as files in its folder: sub.xml,
 * written in the constructor, logs "sub ran", so counting that line counts subtask runs. After is
 * appended to see whether a step let the calling task go on. The Service records "Server:" lines
 * for enabling, disabling, running and backup, which are compared in order. InfoManager.IsBPA is
 * static and is reset in finally so other tests see it off.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Utilities.v11;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    public class TaskActionsTests
    {
        private readonly TaskRunner runner = new TaskRunner();
        private readonly string subtask;

        public TaskActionsTests()
        {
            subtask = runner.Write("sub.xml", "<Task><AutoMateActions.WriteToLog Log='sub ran' LoggingLevel='VERBOSE'/></Task>");
        }

        private int SubtaskRuns => runner.Service.LogLines.Count(l => l == "[System InfoMessage] sub ran");

        private const string After = "<AutoMateActions.WriteToLog Log='after' LoggingLevel='VERBOSE'/>";

        private bool WentOn => runner.Service.LogLines.Contains("[System InfoMessage] after");

        [Fact]
        public void StartTaskRunsATaskFileOrAManagedTaskAndGoesOn()
        {
            // One step starts the file by path and one the managed task sub by name, so sub runs
            // twice.
            runner.RunOk($"<TaskActions.StartTask TaskColumns='TaskFile' TaskFile='{subtask}'/><TaskActions.StartTask TaskColumns='TaskName' ManagedTask='sub'/>" + After);

            Assert.Equal(2, SubtaskRuns);
            Assert.True(WentOn);
        }

        [Fact]
        public void StartTaskOfAMissingTaskFileFails()
        {
            // A missing file gives TaskFileDoesNotExist with the path in the message.
            var task = runner.RunFails("<TaskActions.StartTask TaskColumns='TaskFile' TaskFile='/no/such.xml'/>", AutomateActionErrors.TaskFileDoesNotExist);

            Assert.Equal("The task file /no/such.xml does not exist.", task.Error.Message);
        }

        [Fact]
        public void StartTaskUsesOnlyTheTaskFileUnderBpa()
        {
            InfoManager.IsBPA = true;
            try
            {
                // TaskColumns says TaskName but no ManagedTask is given; under BPA the task file
                // runs anyway, once.
                runner.RunOk($"<TaskActions.StartTask TaskColumns='TaskName' TaskFile='{subtask}'/>");
            }
            finally
            {
                InfoManager.IsBPA = false;
            }

            Assert.Equal(1, SubtaskRuns);
        }

        [Fact]
        public void StopTaskEndsTheTaskWithoutAnError()
        {
            // Neither stop mode raises an error, and After never logs in either run.
            runner.RunOk("<TaskActions.StopTask StopTaskColumns='CurrentTask'/>" + After);
            runner.RunOk("<TaskActions.StopTask StopTaskColumns='AllTaskInstance'/>" + After);

            Assert.False(WentOn);
        }

        [Fact]
        public void StopTaskAsErrorFailsWithTheCodeAndOrTheText()
        {
            // A code and a text give both in the message, a code alone or a text alone give their
            // own form; the first case also carries After, which must not run.
            Assert.Equal("The task was stopped: bad (error 42).", runner.Run("<TaskActions.StopTask StopTaskColumns='CurrentTaskAsError' CustomeError='42' CustomeErrorText='bad'/>" + After).Error.Message);
            Assert.Equal("The task was stopped with error 42.", runner.Run("<TaskActions.StopTask StopTaskColumns='CurrentTaskAsError' CustomeError='42'/>").Error.Message);
            Assert.Equal("The task was stopped: bad", runner.Run("<TaskActions.StopTask StopTaskColumns='CurrentTaskAsError' CustomeErrorText='bad'/>").Error.Message);
            Assert.False(WentOn);
        }

        [Fact]
        public void TriggerTaskRunsTheManagedTask()
        {
            runner.RunOk("<TaskActions.TriggerTask ManagedTask='sub'/>");

            Assert.Equal(1, SubtaskRuns);
        }

        [Fact]
        public void TriggerTaskOfAnUnknownTaskFails()
        {
            var task = runner.RunFails("<TaskActions.TriggerTask ManagedTask='nothing'/>", AutomateActionErrors.TaskFileDoesNotExist);

            Assert.Equal("The managed task does not exist.", task.Error.Message);
        }

        [Fact]
        public void EnableDisableTaskStopsAndAllowsTriggeringATask()
        {
            // A disabled task cannot be triggered and fails with TaskFailure; after Enable the
            // trigger works, so sub runs once over both runs.
            runner.RunFails("<TaskActions.EnableDisableTask ManagedTask='sub' EnableDisable='Disable'/><TaskActions.TriggerTask ManagedTask='sub'/>", AutomateActionErrors.TaskFailure);
            runner.RunOk("<TaskActions.EnableDisableTask ManagedTask='sub' EnableDisable='Enable'/><TaskActions.TriggerTask ManagedTask='sub'/>");

            Assert.Equal(1, SubtaskRuns);
            // "running task sub" is logged for both triggers, though only the enabled one runs
            // sub.
            Assert.Equal(new[] { "Server: task sub disabled", "Server: running task sub", "Server: task sub enabled", "Server: running task sub" },
                runner.Service.LogLines.Where(l => l.StartsWith("Server:")));
        }

        [Fact]
        public void EnableDisableTaskWithAWrongPasswordFails()
        {
            // locked.xml carries its own task password, so disabling with another one fails.
            runner.Write("locked.xml", "<Task Password='secret'/>");

            runner.RunFails("<TaskActions.EnableDisableTask ManagedTask='locked' EnableDisable='Disable' TaskPassword='guess'/>", AutomateActionErrors.TaskFailure);
        }

        [Fact]
        public void BackupAutoMateWritesTheTasksAndConstants()
        {
            runner.Write("constants.xml", "<Constants/>");
            string archive = Path.Combine(runner.Folder, "backup.zip");

            runner.RunOk($"<AutoMateActions.BackupAutoMate ArchiveFile='{archive}' BackupTasks='true' IncludeConstant='true'/>");

            // Three files are backed up: the constants file, sub.xml and task.xml, which this test
            // does not write itself.
            Assert.Contains("Server: backup of 3 file(s) written to " + archive, runner.Service.LogLines);
            // Names are sorted first, so entry order in the zip does not matter.
            using (ZipArchive zip = ZipFile.OpenRead(archive))
                Assert.Equal(new[] { "constants.xml", "sub.xml", "task.xml" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void BackupAutoMateOverAnExistingArchiveFailsUnlessOverwriting()
        {
            string archive = runner.Write("backup.zip", "old");

            // An archive already at that path fails unless Ovewrite is true.
            var task = runner.RunFails($"<AutoMateActions.BackupAutoMate ArchiveFile='{archive}' BackupTasks='true'/>", AutomateActionErrors.CouldNotBackupAutoMate);
            Assert.Equal("The archive file already exists.", task.Error.Message);

            runner.RunOk($"<AutoMateActions.BackupAutoMate ArchiveFile='{archive}' BackupTasks='true' Ovewrite='true'/>");
            // The old text is replaced by the new archive.
            Assert.NotEqual("old", File.ReadAllText(archive));
        }
    }
}
