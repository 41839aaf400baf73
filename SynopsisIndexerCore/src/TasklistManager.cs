/*
 * Collects library paths in a static in-memory list and saves them as the indexer's tasklist.
 * commitTasklist lowercases and de-duplicates the marked paths and writes them as a new tasklist
 * that replaces the saved one. The activeTasks methods read the saved tasklist back and filter it
 * by library kind. A read failure yields an empty tasklist instead of an error.
 */
using System;

using System.Xml.Serialization;


using Synopsis.Globals;

using System.Collections;

namespace Synopsis.IndexerCore
{    
    public class TasklistManager
    {
         /// <summary>
         /// Null until the first mark or clear; commitTasklist treats null as no marks.
         /// </summary>
         static ArrayList markedTasks;

        /// <summary>
        /// puts a tasklist into memory till it's ready to be crawled
        /// 
        /// This lets the user avoid having already indexed files mulitple times
        /// </summary>
        public static void clearMarkedTasklist()
        {
            // Replaces the list, discarding all earlier marks.
            TasklistManager.markedTasks = new ArrayList();
        }

        public static void markNewActiveTask(string libPath)
        {
            if (TasklistManager.markedTasks == null)
            {
                TasklistManager.markedTasks = new ArrayList();
            }
            TasklistManager.markedTasks.Add(libPath);
        }

        public static void markNewActiveTask(ArrayList libPaths)
        {
            if (TasklistManager.markedTasks == null)
            {
                TasklistManager.markedTasks = new ArrayList();
            }
            // A null list adds nothing; each entry is cast to string, so a non-string entry throws
            // InvalidCastException.
            if (libPaths != null)
            {
                foreach (string lib in libPaths)
                {
                    TasklistManager.markedTasks.Add(lib);
                }
            }
        }

        /// <summary>
        /// Built only from the marks, not merged with the saved tasklist. For example, marks
        /// "C:\Lib" and "c:\lib" give the single entry "c:\lib". Marks stay in memory after the
        /// commit.
        /// </summary>
        public static bool commitTasklist()
        {
            //1. create new
            IndexerTasklist tasklist = new IndexerTasklist();
            //2. update
            if (markedTasks != null)
            {
                foreach (string s in TasklistManager.markedTasks)
                {
                    string lowerPath = s.ToLower();
                    if (!tasklist.libPaths.Contains(lowerPath))
                    {
                        tasklist.libPaths.Add(lowerPath);
                    }
                }
            }
            //3. save
            return saveTasklist(tasklist);                        
        }

        private static bool saveTasklist(IndexerTasklist tasklist)
        {
            try
            {
                return SerializerUtils.serializeXml(tasklist, ConfigMgr.pathIndexerTasklist());
            }
            catch (Exception e)
            {
                Logging.errMsg("could not save", e);
                return false;
            }
        }

        /// <summary>
        /// Errors are logged and a new empty tasklist is returned, so the activeTasks methods build
        /// their result from an empty list.
        /// </summary>
        static IndexerTasklist getSavedTasklist()
        {
            IndexerTasklist tasklist = null;
            try
            {
                tasklist = (IndexerTasklist)SerializerUtils.deserializeXml(ConfigMgr.pathIndexerTasklist(), typeof(IndexerTasklist));
            }
            catch (Exception e)
            {
                Logging.errMsg("could not retrieve tasklist, assume new one", e);
            }
            if (tasklist == null)
            {
                tasklist = new IndexerTasklist();
            }
            return tasklist;
        }

        /// <summary>
        /// The bool passed to filterFileLibs selects local file libraries here and network ones in
        /// activeTasksNetworkFiles.
        /// </summary>
        public static ArrayList activeTasksLocalFiles()
        {
            IndexerTasklist tasklist = getSavedTasklist();
            return FileUtils.filterFileLibs(tasklist.getPaths(), true);
        }

        public static ArrayList activeTasksNetworkFiles()
        {
            IndexerTasklist tasklist = getSavedTasklist();
            return FileUtils.filterFileLibs(tasklist.getPaths(), false);
        }

        public static ArrayList activeTasksIeCache()
        {
            IndexerTasklist tasklist = getSavedTasklist();
            return FileUtils.filterIeCacheLibs(tasklist.getPaths());
        }

        public static ArrayList activeTasksEmail()
        {
            IndexerTasklist tasklist = getSavedTasklist();
            return FileUtils.filterEmailLibs(tasklist.getPaths());
        }

        
    }
}
