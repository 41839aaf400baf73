/*
 * Keeps the list of known libraries as path and config pairs, in a form XmlSerializer can write.
 * addLib replaces any entry for the same path (compared in lower case) and appends the new one at
 * the end. refreshEntries drops entries whose library config file no longer exists. The query
 * methods return the lower-cased paths of libraries that index the IE cache, e-mail, or the
 * requested kinds on one drive.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml.Serialization;

namespace Synopsis.Globals
{
    /// <summary>
    /// Lets XmlSerializer recognise these types inside the untyped ArrayList and the nested
    /// configs.
    /// </summary>
    [XmlInclude(typeof(AddressFolder))]
    [XmlInclude(typeof(LibHistoryEntry))]
    [XmlInclude(typeof(LibConfig))]
    public class LibHistory
	{
        /// <summary>
        /// Null until the first addLib or a deserialization with entries; every reader treats null
        /// as empty.
        /// </summary>
        public ArrayList libHistoryEntries;

		/// <summary>
		/// initializes a new LibHistory
		/// </summary>
		public LibHistory()
		{
		}

        /// <summary>
        /// add a new library
        /// </summary>
        /// <param name="persistPath">persistpath</param>
        /// <param name="lib">the lib history</param>
        public void addLib(String persistPath, LibConfig lib)
        {
            if (lib == null)
            {
                return;
            }

            // Removing first keeps each path at most once and moves a re-added library to the end.
            removeLib(persistPath);
            if (libHistoryEntries == null)
            {
                libHistoryEntries = new ArrayList();
            }

            LibHistoryEntry entry = new LibHistoryEntry();
            // Stored lower-cased, which makes removeLib's lower-case comparison case-insensitive.
            entry.persistPath = persistPath.ToLower();
            entry.libConfig = lib;

            libHistoryEntries.Add(entry);
        }

        /// <summary>
        /// remove an entry from the list
        /// </summary>
        /// <param name="path">path to remove</param>
        private void removeLib(String path)
        {
            if (libHistoryEntries == null)
            {
                return;
            }

            for (int i = 0; i < libHistoryEntries.Count; i++)
            {
                LibHistoryEntry entry = (LibHistoryEntry)libHistoryEntries[i];
                if (entry.persistPath == path.ToLower())
                {
                    libHistoryEntries.RemoveAt(i);
                    // Stops at the first match; addLib keeps at most one entry per path.
                    return;
                }
            }
        }

        /// <summary>
        /// makes sure that entries that don't exist anymore are removed
        /// </summary>
        public void refreshEntries()
        {
            if (libHistoryEntries == null || libHistoryEntries.Count == 0)
            {
                return;
            }

            int i = 0;

            // i advances only when an entry is kept, because RemoveAt shifts the next entry into
            // slot i.
            while (i < libHistoryEntries.Count)
            {
                LibHistoryEntry entry = (LibHistoryEntry)libHistoryEntries[i];
                bool libExists = false;
                try
                {
                    libExists = File.Exists(FileNames.getLibraryConfig(entry.persistPath));
                }
                catch (Exception ex)
                {
                    // A failed check leaves libExists false, so the entry is removed like a
                    // missing one.
                    Logging.errMsg("could not check existance of file", ex);
                }

                if (!libExists)
                {
                    // the lib is not existant anymore, please remove it
                    //
                    libHistoryEntries.RemoveAt(i);
                }
                else
                {
                    // every thing is okay, did the next entry
                    //
                    i++;
                }
            }
        }

        public ArrayList getIeLibPathsFromLibHistory()
        {
            ArrayList ret = new ArrayList();
            if (this.libHistoryEntries == null || this.libHistoryEntries.Count == 0)
            {
                return ret;
            }

            foreach (LibHistoryEntry entry in this.libHistoryEntries)
            {
                // Entries without a config are skipped.
                if (entry.libConfig != null)
                {
                    if (entry.libConfig.doIndexIeCache)
                    {
                        ret.Add(entry.persistPath);
                    }
                }
            }

            return ret;
        }

        public ArrayList getEmailLibPathsFromLibHistory()
        {
			ArrayList ret = new ArrayList();
            if (this.libHistoryEntries == null || this.libHistoryEntries.Count == 0)
            {
                return ret;
            }

			foreach (LibHistoryEntry entry in this.libHistoryEntries)
			{
                if (entry.libConfig != null)
                {
					if (entry.libConfig.doIndexEmails)
					{
                        ret.Add(entry.persistPath);
                    }
                }
			}

			return ret;
        }
        
        /// <summary>
        /// drive must not be null. An entry is returned when its path starts with drive, ignoring
        /// case, and it indexes at least one requested kind. Example: drive "c:" with only onlyFile
        /// true returns every file-indexing library on c:.
        /// </summary>
        public ArrayList getLibPathsFromLibHistory(string drive, bool onlyFile, bool onlyEmail, bool onlyIeCache)
        {
			ArrayList ret = new ArrayList();
			if (this.libHistoryEntries == null || this.libHistoryEntries.Count == 0)
			{
				return ret;
			}

			foreach (LibHistoryEntry entry in this.libHistoryEntries)
			{
				if (entry.persistPath.ToLower().StartsWith(drive.ToLower()) && entry.libConfig != null)
				{
					//show only libs of the requested kinds
					//
					if ((entry.libConfig.doIndexEmails && onlyEmail) ||
						(entry.libConfig.doIndexFiles && onlyFile) ||
						(entry.libConfig.doIndexIeCache && onlyIeCache))
					{
						ret.Add(entry.persistPath);
					}
				}
			}

			return ret;
		}
	}

    /// <summary>
    /// One history item: the library folder path in lower case and its config.
    /// </summary>
    public class LibHistoryEntry
    {
        public LibConfig libConfig;
        public string persistPath;
    }
}
