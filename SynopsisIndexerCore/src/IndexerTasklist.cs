using Synopsis.Globals;
using System;
using System.Collections;
using Synopsis.Exceptions;

namespace Synopsis.IndexerCore
{
	/// <summary>
	/// Contains the list of paths of the documents collections (formerly project directories).
	/// </summary>
    [Serializable()]
	//This is the class that is serialized for Task List
    public class IndexerTasklist
    {
	    /// <summary>
	    /// Paths are stored lower-cased by addPath and deletePath, so membership checks are
	    /// case-insensitive only when callers go through those methods.
	    /// </summary>
	    public System.Collections.ArrayList libPaths;

	    public IndexerTasklist() ///constructor 
	    {
		    libPaths = new System.Collections.ArrayList();
	    }

	    public void addPath(String path) ///Method to add a path to the Task list
        {
            path = path.ToLower();
            // A deserialized instance can carry a null list, so the list is recreated before
            // adding.
            if (libPaths==null)
            {
                libPaths = new System.Collections.ArrayList();
            }
            // Duplicates are ignored; the list holds each lower-cased path once.
            if (!libPaths.Contains(path))
            {
                libPaths.Add(path);
            }
        }

        public void deletePath(String path)
        {
            path = path.ToLower();
            if (libPaths == null || (libPaths.Count==0))
            {
                return;
            }
            if (libPaths.Contains(path))
            {
                libPaths.Remove(path);
            }

        }

        /// <summary>
        /// Method to get all the collections/projects present in the task list
        /// </summary>
        /// <returns></returns>
        public System.Collections.ArrayList getPaths()
        {
            // Callers always get a list, never null, but a non-null result is the live list, not a
            // copy.
            if (libPaths == null)
            {
                return new System.Collections.ArrayList();
            }
            return libPaths;
        }

        public int pathCount()
        {
            if (libPaths == null)
            {
                return 0;
            }
            else
            {
                return libPaths.Count;
            }
        }
    }
}
