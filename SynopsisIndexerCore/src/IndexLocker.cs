using System;
using Synopsis.Globals;
using System.IO;

namespace Synopsis.IndexerCore {
	
	//locks on a library
	//so only one process can do
	//indexing on at a time
	public class IndexLocker {
		private String myLibPath;
		Stream lockStream;

		public IndexLocker(String libPath) {
			myLibPath = libPath;
		}
		
		public bool isLocked() {
			if(lockStream == null) {
				//not locked
				return false;
			}
			return true;	
		}

		public bool acquireLock() {
			Logging.infoMsg("try to acquire lock for " + myLibPath, null);
			//check if lock already held
			if(lockStream != null) {
				Logging.errMsg("attempt to acquire lock, but stream not null", null);
				return false;
			}
			
			try {
				// FileShare.None makes a second process's open fail while this stream is held,
				// which is what excludes it.
				lockStream = new FileStream(FileNames.getLibLockPath(myLibPath), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			}catch(Exception e) {
				Logging.infoMsg("could not acquire lock with error ", e);
				lockStream = null;
				return false;
			}
			Logging.infoMsg("locked successfully", null);
			return true;
		}

		//return true if success, false if failure
		public bool releaseLock() {
			try {
				Logging.infoMsg("attempt to release lock", null);
				if(lockStream == null) {
					Logging.errMsg("try to release lock, but lock not held", null);
					return false;
				}
				// Closing the stream is what frees the lock; the file deletion after it is only
				// cleanup and its failure still counts as released.
				lockStream.Close();
				lockStream = null;
			}catch(Exception e) {
				Logging.errMsg("try to release lock, but error", e);
				lockStream = null;
				return false;
			}
			try {
				File.Delete(FileNames.getLibLockPath(myLibPath));
			}catch(Exception e) {
				Logging.warnMsg("tried to delete lock, but not successful", e);
				//don't want to return here, as is really
				//just a cleanup
			}
			Logging.infoMsg("unlocked successfully", null);
			return true;
		}
		
	}
}
