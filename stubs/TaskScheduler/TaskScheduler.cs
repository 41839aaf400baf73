// Stand-in for the Windows Task Scheduler, with only the members that the wizard
// (Synopsis.Wizards.WizSetSchedule) and the installer (InstallHelper) use. Nothing is run on a
// timer: each task is only recorded, so that its command line can be read and run by hand.
//
// - Record file: <ConfigMgr.pathConfigUser()>scheduledtasks.txt, UTF-8, one line per task:
//   "<name>\t<schedule>\t<command line>".
// - Name: "Synopsis index all <kind>" or "Synopsis index frequent <kind>", kind = files, emails
//   or iecache from the LocationType (its aliases give the same kind).
// - Schedule: "frequent atlogon=<b> whenidle=<b>" or "weekly <Day> <hh>:<mm> every <n> week(s)".
// - Command line: "<exe>" -tasklist "<tasklist>" -fullindex|-partialindex -files|-emails|-iecache
//   (partial only for a frequent task whose partial flag is set; an all task is always full).
// - createTask replaces a task of the same name; deleteTask removes the line (nothing if absent).
using System;
using System.Collections.Generic;
using System.IO;
using Synopsis.Globals;

namespace Synopsis.Config.TaskScheduler
{
   public abstract class IndexSchedule
   {
      internal LocationType locType;
      internal abstract bool IsAll { get; }
      internal abstract bool IsPartial { get; }
      internal abstract string describe();
   }

   /// <summary>
   /// A task run often. The names of the first two flags are a guess: the callers pass true for
   /// both and nothing else tells their meaning.
   /// </summary>
   public class IndexScheduleFrequent : IndexSchedule
   {
      private bool atLogon, whenIdle, partial;

      public IndexScheduleFrequent(bool atLogon, bool whenIdle, bool partial, LocationType locType)
      {
         this.atLogon=atLogon;
         this.whenIdle=whenIdle;
         this.partial=partial;
         this.locType=locType;
      }
      internal override bool IsAll { get { return false; } }
      internal override bool IsPartial { get { return partial; } }
      internal override string describe()
      {
         return "frequent atlogon="+atLogon+" whenidle="+whenIdle;
      }
   }

   /// <summary>
   /// A weekly task that indexes everything again.
   /// </summary>
   public class IndexScheduleAll : IndexSchedule
   {
      private int hour, minute, everyWeeks;
      private DayOfWeek day;

      public IndexScheduleAll(int hour, int minute, DayOfWeek day, int everyWeeks, LocationType locType)
      {
         this.hour=hour;
         this.minute=minute;
         this.day=day;
         this.everyWeeks=everyWeeks;
         this.locType=locType;
      }
      internal override bool IsAll { get { return true; } }
      internal override bool IsPartial { get { return false; } }
      internal override string describe()
      {
         return string.Format("weekly {0} {1:00}:{2:00} every {3} week(s)",day,hour,minute,everyWeeks);
      }
   }

   public class IndexScheduler
   {
      private static string recordFile()
      {
         return Path.Combine(ConfigMgr.pathConfigUser(),"scheduledtasks.txt");
      }

      private static string kind(LocationType locType)
      {
         switch (locType)
         {
            case LocationType.File: return "files";
            case LocationType.Email: return "emails";
            case LocationType.IeCache: return "iecache";
         }
         throw new ArgumentException("no task for "+locType);
      }

      private static string taskName(bool isAllTask, LocationType locType)
      {
         return "Synopsis index "+(isAllTask ? "all " : "frequent ")+kind(locType);
      }

      private static List<string> readTasks()
      {
         List<string> lines=new List<string>();
         if (File.Exists(recordFile()))
            lines.AddRange(File.ReadAllLines(recordFile()));
         return lines;
      }

      private static void removeTask(List<string> lines, string name)
      {
         lines.RemoveAll(delegate(string l) { return l.StartsWith(name+"\t"); });
      }

      /// <summary>
      /// Records the task; false when the record file cannot be written.
      /// </summary>
      public bool createTask(IndexSchedule schedule, string exePath, string tasklistPath)
      {
         try
         {
            string name=taskName(schedule.IsAll,schedule.locType);
            string cmd="\""+exePath+"\" -tasklist \""+tasklistPath+"\" "+(schedule.IsPartial ? "-partialindex" : "-fullindex")+" -"+kind(schedule.locType);
            List<string> lines=readTasks();
            removeTask(lines,name);
            lines.Add(name+"\t"+schedule.describe()+"\t"+cmd);
            File.WriteAllLines(recordFile(),lines.ToArray());
            return true;
         }
         catch (Exception e)
         {
            Logging.errMsg("could not record task",e);
            return false;
         }
      }

      public void deleteTask(bool isAllTask, LocationType locType)
      {
         if (!File.Exists(recordFile()))
            return;
         List<string> lines=readTasks();
         removeTask(lines,taskName(isAllTask,locType));
         File.WriteAllLines(recordFile(),lines.ToArray());
      }
   }
}
