/*
 * Rebuilds the indexer's scheduled tasks. setIndexSchedule first deletes four existing tasks, then
 * creates tasks for each enabled source kind. Each task points to IndexerConsole.exe beside the
 * executing assembly and to the indexer task list from ConfigMgr. It tries every creation and
 * returns false if any failed.
 */
using System;
using System.IO;
using System.Reflection;

using Synopsis.Config.TaskScheduler;
using Synopsis.Globals;

namespace Synopsis.Wizards
{
	public class WizSetSchedule
	{
		public WizSetSchedule()
		{
		}

		private static string exePathIndexer()
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			// The indexer is expected in the same directory as this assembly.
			string dirInstall = Path.GetDirectoryName(asm.Location);
			return Path.Combine(dirInstall, "IndexerConsole.exe");
		}

		private static void deleteOldTasks()
		{
			IndexScheduler scheduler = new IndexScheduler();

			// Each deletion has its own try with the error discarded, so a missing task does not
			// stop the remaining deletions.
			try
			{
				// delete old ones first
				scheduler.deleteTask(true, LocationType.File);
			}
			catch (Exception)
			{
			}

			try
			{
				scheduler.deleteTask(false, LocationType.File);
			}
			catch (Exception)
			{
			}

			try
			{
				scheduler.deleteTask(false, LocationType.Email);
			}
			catch (Exception)
			{
			}

			try
			{
				scheduler.deleteTask(false, LocationType.InternetExplorer);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Checks if we got email libs, files or ie cache libs and attaches
		/// to these libs the new job to the task scheduler ...
		/// </summary>
		public static bool setIndexSchedule(bool doFiles, bool doEmails, bool doIeCache)
		{
			// All four deletions run whatever the flags, so a call with every flag false leaves
			// none of those tasks.
			deleteOldTasks();

			bool noError = true;
			IndexScheduler scheduler = new IndexScheduler();

			// Files indexer setup tasks ...
			if (doFiles)
			{
				// Files get two tasks, this frequent one and an IndexScheduleAll one, with file's
				// third argument true.
				IndexScheduleFrequent iScheduleFileFull = new IndexScheduleFrequent(true, true, true, LocationType.File);
				if (!scheduler.createTask(iScheduleFileFull, exePathIndexer(), ConfigMgr.pathIndexerTasklist()))
				{
					noError = false;
					Logging.errMsg("could not set schedule for indexer file", null);
				}

				IndexScheduleAll iScheduleFileAll = new IndexScheduleAll(19, 1, System.DayOfWeek.Friday, 1, LocationType.File);
				if (!scheduler.createTask(iScheduleFileAll, exePathIndexer(), ConfigMgr.pathIndexerTasklist()))
				{
					noError = false;
					Logging.errMsg("could not set schedule for indexer all", null);
				}
			}
			// the following are optional
			if (doIeCache)
			{
				// IE and email use the frequent schedule with the third argument false, unlike
				// files.
				IndexScheduleFrequent iScheduleIe = new IndexScheduleFrequent(true, true, false, LocationType.InternetExplorer);
				if (!scheduler.createTask(iScheduleIe, exePathIndexer(), ConfigMgr.pathIndexerTasklist()))
				{
					noError = false;
					Logging.errMsg("could not set schedule for indexer cache", null);
				}
			}

			if (doEmails)
			{
				IndexScheduleFrequent iScheduleEmail = new IndexScheduleFrequent(true, true, false, LocationType.Email);
				if (!scheduler.createTask(iScheduleEmail, exePathIndexer(), ConfigMgr.pathIndexerTasklist()))
				{
					noError = false;
					Logging.errMsg("could not set schedule for indexer email", null);
				}
			}
			// False if any createTask call failed; each failure is logged.
			return noError;
		}
	}
}
