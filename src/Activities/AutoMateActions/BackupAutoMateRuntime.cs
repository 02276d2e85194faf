/*
 * Backs up AutoMate data to an archive file, with the binder's options choosing whether tasks and
 * constants are included and whether an existing file may be replaced. The manager built in the
 * constructor opens a connection before the backup request runs.
 */
using System;
using System.IO;

using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.AutoMateActions;
using AutoMate.Plugins.Advanced.Binders.AutoMateActions;
using AutoMate.Plugins.Advanced.OperationManager;
using AutoMate.Plugins.Runtime;

using Resources = AutoMate.Resources.Plugins.Advanced;


namespace AutoMate.Plugins.Advanced.Runtime.Activities.AutoMateActions
{
	[ActivityRuntime(Executes = typeof(BackupAutoMateActivity))]
	public class BackupAutoMateRuntime : ActivityRuntime
	{
		private AutoMateManager AutomateManager;
		public BackupAutoMateRuntime()
		{
			AutomateManager = new AutoMateManager();
		}
		protected override void ExecuteStep(ExecuteArgs args)
		{
			var binder = (BackupAutoMateBinder)args.Binder;
			bool backupTasks = binder.BackupTasks;
			bool includeConstant = binder.IncludeConstant;
			bool overwrite = binder.Ovewrite;
			var fileName = binder.RArchiveFile;

			Log(AutoMate.Resources.Plugins.Advanced.R.ActivityRunningBackupAutoMate);

			// With overwrite off, an archive path that already exists is reported as a backup
			// error through Muffle, before any connection is opened.
			if (overwrite == false && File.Exists(fileName))
			{
				Muffle(
					() =>
					{
						throw new ActivityException(AutomateActionErrors.CouldNotBackupAutoMate, AutoMate.Resources.Plugins.Advanced.R.FileAlreadyExist);
					});
			}
			try
			{
				AutomateManager.OpenConnection();
				// The backup request runs through ThreadExecution with this runtime passed along.
				// Any exception from opening the connection or from the backup is raised again as
				// an UnknownError that carries the original message.
				ThreadExecution.Execute(new ThreadExecution.Function(() =>
				{
					AutomateManager.RequestDataBackup(backupTasks, includeConstant, fileName);
				}), this);

			}
			catch (Exception e)
			{
				Muffle(
					() =>
					{
						throw new ActivityException(AutomateActionErrors.UnknownError, e.Message);
					});
			}
        }
	}
}
