using System;
using System.Collections;
using System.IO;
using System.Text;

using Synopsis.Globals;

namespace Synopsis.IndexerCore {
	/// <summary>
	/// Walks the sources of a library (folders, the IE cache, a mail store). Each new item is turned
	/// into text, hits, a content entry and an abstract; each folder gets one location record.
	/// Content ids are hashes of the data, so an item already in the content table only gets the
	/// location added, and an item whose location record no longer lists it loses that location.
	/// </summary>
	public class Crawler {
		TextParser parser;
		AbstractMgrWriter abstracter;
		ContentMgrWriter contentMgr;
		LocationMgrWriter locationMgr;
		bool firstBuild;
		Hasher hasher = new Hasher();
		UTF8Encoding utf8 = new UTF8Encoding();
		byte[] data = new byte[Consts.maxSizeDoc];
		byte[] text = new byte[Consts.maxSizeDoc];
		byte[] aux;	//picture or mp3 excerpt of an attachment
		Hashtable visited = new Hashtable();	//directory ids crawled in this run
		Uri baseUri;	//library folder; directory records hold paths relative to it
		string libDir;

		public Crawler(TextParser textParser, AbstractMgrWriter abstractMgr, ContentMgrWriter content, LocationMgrWriter locations, bool isFirstBuild) {
			parser = textParser;
			abstracter = abstractMgr;
			contentMgr = content;
			locationMgr = locations;
			firstBuild = isFirstBuild;
		}

		//dirID==0: crawl startDir and the new folders below it; else re-crawl the known folder dirID
		public bool crawlPaths(string startDir, string indexDir, uint dirID) {
			try {
				setLib(indexDir);
				if(dirID != 0) {
					crawlDir(null, dirID);
					return true;
				}
				string path = full(startDir);
				if(!Directory.Exists(path)) {
					Logging.warnMsg("folder to crawl not found " + startDir);
					return true;
				}
				crawlDir(path, hasher.getHashID32string(relOf(path)));
				return true;
			}
			catch(Exception e) {
				Logging.errMsg("could not crawl " + (startDir == null ? dirID.ToString() : startDir), e);
				return false;
			}
		}

		//full run over an existing index: every known folder, then the seeds for new folders
		public bool recrawlFiles(string indexDir) {
			try {
				setLib(indexDir);
				uint[] known = locationMgr.getEntriesAll(LocationType.FileSystem);
				if(known != null) {
					foreach(uint id in known) {
						try {
							crawlDir(null, id);
						}
						catch(Exception e) {
							Logging.errMsg("could not recrawl folder " + id, e);
						}
					}
				}
				bool ok = true;
				LibConfig config = ConfigMgr.getLibConfig(indexDir);
				if(config != null && config.seedPaths != null) {
					foreach(string seed in config.seedPaths) {
						if(!crawlPaths(Path.Combine(indexDir, seed), indexDir, 0)) {
							ok = false;
						}
					}
				}
				return ok;
			}
			catch(Exception e) {
				Logging.errMsg("could not recrawl files", e);
				return false;
			}
		}

		//cache id = content id = location id = hash of the url
		public bool recrawlIeCache() {
			ExplorerCacheAccess cache = null;
			try {
				cache = new ExplorerCacheAccess();
				Hashtable seen = new Hashtable();
				while(!cache.IsEof) {
					string url, path;
					DateTime date;
					cache.getNextEntry(out url, out path, out date);
					try {
						indexCachePage(url, path, date, seen);
					}
					catch(Exception e) {
						Logging.errMsg("could not index cache entry " + url, e);
					}
				}
				//pages no longer in the cache
				uint[] ids, locIds;
				if(locationMgr.getRemainingIds(out ids, out locIds)) {
					for(int i = 0; i < ids.Length; i++) {
						contentMgr.removeLocation(ids[i], toBytes(locIds[i]));
						locationMgr.removeEntry(locIds[i]);
					}
				}
				return true;
			}
			catch(Exception e) {
				Logging.errMsg("could not crawl ie cache", e);
				return false;
			}
			finally {
				if(cache != null) {
					cache.Dispose();
				}
			}
		}

		//one Outlook record per folder (id = hash of folder and store id), messages keyed by the hash of their entry id
		public bool recrawlEmails(EmailWrapper wrapper, ArrayList excludeFolders) {
			if(wrapper == null || !wrapper.logon(wrapper.getDefaultProfile())) {
				Logging.errMsg("could not log on to the mail store");
				return false;
			}
			try {
				ArrayList folders = wrapper.getAllFolders(excludeFolders);
				wrapper.cacheFolderContents(folders);
				Hashtable seen = new Hashtable();
				byte[] ids = new byte[65536];
				foreach(AddressFolder folder in folders) {
					try {
						uint folderID = hasher.getHashID32string(folder.getUniqueId());
						seen[folderID] = null;
						crawlFolder(wrapper, folder, folderID, ref ids);
					}
					catch(Exception e) {
						Logging.errMsg("could not index mail folder " + folder.folderName, e);
					}
				}
				//folders gone or excluded now
				uint[] known = locationMgr.getEntriesAll(LocationType.OutlookEmail);
				if(known != null) {
					foreach(uint id in known) {
						if(!seen.ContainsKey(id)) {
							byte[] oldBuf;
							dropIds(readFolder(id, out oldBuf), id, null);
							locationMgr.removeEntry(id);
						}
					}
				}
				return true;
			}
			catch(Exception e) {
				Logging.errMsg("could not crawl emails", e);
				return false;
			}
			finally {
				wrapper.logoff();
			}
		}

		//logs every file of the location table (paths relative to the library folder)
		public void _testloc() {
			foreach(string file in _getAllFiles(null)) {
				Logging.infoMsg(file);
			}
		}

		//all files the location table holds, resolved against baseDir (the library folder; null = relative)
		public ArrayList _getAllFiles(string baseDir) {
			ArrayList res = new ArrayList();
			Uri b = baseDir == null ? null : new Uri(Path.GetDirectoryName(FileNames.getLocationFile(baseDir)) + "\\");
			uint[] ids = locationMgr.getEntriesAll(LocationType.FileSystem);
			if(ids == null) {
				return res;
			}
			foreach(uint id in ids) {
				uint ptr;
				byte bucket;
				byte[] rec = null;
				if(!locationMgr.getEntry(id, out ptr, out bucket) || locationMgr.readOldLocation(ptr, ref rec, true) <= 19) {
					continue;
				}
				string dir = utf8.GetString(rec, 19, rec[17] * 256 + rec[18]);
				if(b != null) {
					dir = new Uri(b, dir).LocalPath;
				}
				for(int p = getInt(rec, 5); p + 12 <= getInt(rec, 9); p += 12) {
					int s = getInt(rec, 13) + getInt(rec, p + 8), e = s;
					while(rec[e] != StringUtils.filenameEndChar) {
						e++;
					}
					res.Add(dir + utf8.GetString(rec, s, e - s));
				}
			}
			return res;
		}

		private void setLib(string indexDir) {
			libDir = full(indexDir);
			//the base LocationMgrBase resolves the record paths against
			baseUri = new Uri(Path.GetDirectoryName(FileNames.getLocationFile(indexDir)) + "\\");
		}

		//File-system record: [0] type, [1..4] length, [5..8] start and [9..12] end of the entry table,
		//[13..16] base of the names, [17..18] path length, [19..] path relative to the library (UTF-8,
		//ending in a separator); entries [filenameID][contentID (0 = name only)][name offset] (BE4 each);
		//names UTF-8, each ending in CR.
		private void crawlDir(string path, uint dirID) {
			if(visited.ContainsKey(dirID)) {
				return;
			}
			visited.Add(dirID, null);
			uint ptr;
			byte bucket;
			byte[] old = null;
			int oldLen = 0;
			if(locationMgr.getEntry(dirID, out ptr, out bucket)) {
				oldLen = locationMgr.readOldLocation(ptr, ref old, true);
				if(oldLen <= 19 || old[0] != (byte)LocationType.FileSystem) {
					oldLen = 0;
				}
			}
			string rel;
			if(path == null) {
				if(oldLen == 0) {
					return;
				}
				rel = utf8.GetString(old, 19, old[17] * 256 + old[18]);
				path = new Uri(baseUri, rel).LocalPath;
			}
			else {
				rel = relOf(path);
			}
			if(String.Compare(path, libDir, true) == 0) {
				return;
			}
			byte[] loc = toBytes(dirID);
			DirectoryInfo di = new DirectoryInfo(path);
			Hashtable now = new Hashtable();
			MemoryStream entries = new MemoryStream(), names = new MemoryStream();
			if(di.Exists) {
				ProgressMonitor.setLastArea(path);
				foreach(FileInfo f in di.GetFiles()) {
					try {
						uint filenameID = indexName(f.Name, f.LastWriteTime, loc), contentID = 0;
						try {
							contentID = indexFile(f, loc);
						}
						catch(Exception e) {
							Logging.errMsg("could not index content of " + f.FullName, e);
						}
						now[contentID] = now[filenameID] = null;
						entries.Write(toBytes(filenameID), 0, 4);
						entries.Write(toBytes(contentID), 0, 4);
						entries.Write(toBytes((uint)names.Length), 0, 4);
						byte[] name = utf8.GetBytes(f.Name);
						names.Write(name, 0, name.Length);
						names.WriteByte(StringUtils.filenameEndChar);
					}
					catch(Exception e) {
						Logging.errMsg("could not index " + f.FullName, e);
					}
				}
			}
			//files deleted or changed since the last crawl lose this location
			if(oldLen > 0) {
				for(int p = getInt(old, 5); p + 12 <= getInt(old, 9); p += 12) {
					uint filenameID = (uint)getInt(old, p), contentID = (uint)getInt(old, p + 4);
					if(!now.ContainsKey(filenameID)) {
						contentMgr.removeLocation(filenameID, loc);
					}
					if(contentID != 0 && !now.ContainsKey(contentID)) {
						contentMgr.removeLocation(contentID, loc);
					}
				}
			}
			if(!di.Exists) {
				if(oldLen > 0) {
					locationMgr.removeEntry(dirID);
				}
				return;
			}

			byte[] relBytes = utf8.GetBytes(rel);
			int start = 19 + relBytes.Length, end = start + (int)entries.Length;
			byte[] rec = new byte[end + names.Length];
			rec[0] = (byte)LocationType.FileSystem;
			putInt(rec, 1, rec.Length);
			putInt(rec, 5, start);
			putInt(rec, 9, end);
			putInt(rec, 13, end);
			rec[17] = (byte)(relBytes.Length >> 8);
			rec[18] = (byte)relBytes.Length;
			relBytes.CopyTo(rec, 19);
			entries.ToArray().CopyTo(rec, start);
			names.ToArray().CopyTo(rec, end);
			byte newBucket = MathUtils.ticksToCrawlBucket(di.LastWriteTime.Ticks);
			if(!firstBuild && oldLen >= rec.Length) {
				//fits the old record: overwrite in place (old bytes to the rollback log), keep its length
				putInt(rec, 1, oldLen);
				int i = 0;
				while(i < rec.Length && rec[i] == old[i]) {
					i++;
				}
				if(i < rec.Length) {
					locationMgr.writeRollback((int)ptr, old, 0, rec.Length);
					locationMgr.setPosition(ptr);
					locationMgr.write(rec, 0, rec.Length);
				}
				locationMgr.insertPointer(dirID, ptr, newBucket);
			}
			else {
				append(dirID, rec, rec.Length, newBucket);
			}

			//new subfolders; known ones are crawled on their own turn
			foreach(DirectoryInfo sub in di.GetDirectories()) {
				if((sub.Attributes & FileAttributes.ReparsePoint) != 0) {
					continue;
				}
				try {
					string subPath = full(sub.FullName);
					uint subID = hasher.getHashID32string(relOf(subPath));
					if(!locationMgr.getEntry(subID, out ptr, out bucket)) {
						crawlDir(subPath, subID);
					}
				}
				catch(Exception e) {
					Logging.errMsg("could not crawl " + sub.FullName, e);
				}
			}
		}

		//returns the content id, 0 when only the name is indexed
		private uint indexFile(FileInfo f, byte[] loc) {
			if(!ConverterMgr.canConvert(f.Name)) {
				return 0;
			}
			FileType type = ContentUtils.convertExtensionToFileType(f.Extension);
			byte[] key;
			int n;
			FileStream fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try {
				if(type == FileType.Picture) {
					n = FileUtils.readPicFromPath(fs, f.FullName, data, out key);
				}
				else if(type == FileType.Music) {
					n = FileUtils.readMp3FromStream((int)Math.Min(f.Length, int.MaxValue), fs, data, out key);
				}
				else {
					n = readAll(fs);
					key = Crypter.getEncryptionHash(data, 0, Math.Min(Crypter.HashBlockSize, n));
				}
			}
			finally {
				fs.Close();
			}
			if(n <= 0) {
				return 0;
			}
			ProgressMonitor.addProcessedItems(1);
			ProgressMonitor.addProcessedByte(n);
			return indexContent(data, n, key, f.Name, f.FullName, f.LastWriteTime, (uint)Math.Min(f.Length, uint.MaxValue), loc);
		}

		//path: file to convert from (pdf) and to make the thumbnail of; null when there is none
		private uint indexContent(byte[] src, int n, byte[] key, string name, string path, DateTime date, uint size, byte[] loc) {
			uint id = hasher.getHashID32File(src, n);
			if(contentMgr.existsEntry(id)) {
				ensureLoc(id, loc);
				return id;
			}
			string ext = Path.GetExtension(name);
			FileType type = ContentUtils.convertExtensionToFileType(ext);
			int len = Math.Min(Math.Max(ConverterMgr.convert(src, n, text, ext, path == null ? name : path, null), 0), text.Length - 1);
			//the abstract first: parsing lowercases the text
			if(type == FileType.Picture) {
				if(path != null) {
					abstracter.writeAbstractPic(id, path, key);
				}
			}
			else if(len > 0) {
				abstracter.writeAbstractFromText(id, text, len, key);
			}
			parseText(id, len, date, ext);
			if(type == FileType.Picture) {
				contentMgr.insertPicture(id, date, 1, loc, size);
			}
			else if(type == FileType.Picasa) {
				contentMgr.insertPicasa(id, date, 1, loc, size);
			}
			else {
				contentMgr.insertFile(id, date, 1, loc, (byte)type, size);
			}
			return id;
		}

		//ext: extension of the file the document stands for, null for none
		private void parseText(uint id, int len, DateTime date, string ext) {
			if(len <= 0) {
				return;
			}
			text[len] = 0;
			ArrayList atPositions;
			parser.parse(text, 0, len + 1, id, false, 0, true, false, true, out atPositions);
			if(ext != null) {
				parser.addExtensionHit(ext);
			}
			TextAnalyzer.parseEmailAdr(id, text, len, atPositions, date, contentMgr, abstracter, hasher, parser);
		}

		//file name document (content type 0)
		private uint indexName(string name, DateTime date, byte[] loc) {
			uint id = hasher.getHashID32string(name);
			if(contentMgr.existsEntry(id)) {
				ensureLoc(id, loc);
				return id;
			}
			contentMgr.insertFileName(id, date, 1, loc);
			byte[] nameBytes = utf8.GetBytes(name + "\0");
			ArrayList atPositions;
			parser.parse(nameBytes, 0, nameBytes.Length, id, true, Consts.hitPrioFileName, true, true, false, out atPositions);
			parser.addExtensionHit(Path.GetExtension(name));
			return id;
		}

		private void ensureLoc(uint id, byte[] loc) {
			byte d0 = 0, d1 = 0, d2 = 0, type = 0, numLocs = 0, numAttach = 0;
			bool hasData = false;
			int addtl = 0;
			if(!contentMgr.getEntry(id, ref d0, ref d1, ref d2, ref type, ref numLocs, ref hasData, ref addtl, ref numAttach)) {
				return;
			}
			uint locID = (uint)getInt(loc, 0);
			for(int i = 0; i < numLocs; i++) {
				if(contentMgr.getAddtlLocationID(addtl, i) == locID) {
					return;
				}
			}
			contentMgr.addLocation(id, loc);
		}

		private void indexCachePage(string url, string path, DateTime date, Hashtable seen) {
			if(url == null || path == null || path == String.Empty || !CrawlerUtils.isSupportedProtocol(url)) {
				return;
			}
			int q = url.IndexOfAny(new char[] {'?', '#'});
			if(CrawlerUtils.isNonHtmlFileExtension(Path.GetExtension(q < 0 ? url : url.Substring(0, q)))) {
				return;
			}
			uint id = hasher.getHashID32string(url);
			if(seen.ContainsKey(id)) {
				return;
			}
			seen.Add(id, null);
			uint locID;
			bool known = locationMgr.getIeCacheEntry(id, true, out locID);
			if(!known && contentMgr.existsEntry(id)) {
				//dropped from the cache on an earlier run and back now: its url record and location again
				appendUrl(id, url);
				ensureLoc(id, toBytes(id));
			}
			else if(!known) {
				int n;
				FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try {
					n = readAll(fs);
				}
				finally {
					fs.Close();
				}
				if(!CrawlerUtils.hasHtmlTag(data, n)) {
					return;
				}
				appendUrl(id, url);
				ConverterHtml conv = new ConverterHtml();
				int len = Math.Min(Math.Max(conv.process(data, n, text), 0), text.Length - 1);
				string title;
				conv.getTitle(data, out title);
				abstracter.writeAbstractFromSurfhistory(id, text, len, url, title);
				parseText(id, len, date, null);
				contentMgr.insertSurfhistory(id, date, 1, toBytes(id), (uint)n);
				ProgressMonitor.addProcessedItems(1);
			}
			//the side file is rewritten with this run's entries only
			locationMgr.insertIeCacheEntry(id, id);
		}

		private void crawlFolder(EmailWrapper wrapper, AddressFolder folder, uint folderID, ref byte[] ids) {
			byte[] oldBuf;
			LocationBufferOutlookReader old = readFolder(folderID, out oldBuf);
			LocationBufferOutlookWriter writer = new LocationBufferOutlookWriter();
			writer.writeHeader(folder.profile, folder.folderName, folder.itemId, folder.storeId);
			//rows as EmailUtils.writeMapiRow writes them: [idLen][entry id][ticks, 8 bytes]; returns the bytes used
			int end = wrapper.getMsgIds(folder, ref ids);
			for(int p = 0; p < end; p += ids[p] + 9) {
				int idLen = ids[p];
				uint msgID = hasher.getHashId32(ids, p + 1, idLen);
				int start, len;
				if(old != null && contentMgr.existsEntry(msgID) && old.getMsgPointer(msgID, out start, out len)) {
					//known message: keep its record entry
					writer.writeEmailLocation(oldBuf, start, len);
					continue;
				}
				try {
					indexMessage(wrapper, folder, ids, p + 1, idLen, new DateTime(BitConverter.ToInt64(ids, p + 1 + idLen)), msgID, folderID, writer);
				}
				catch(Exception e) {
					Logging.errMsg("could not index message in " + folder.folderName, e);
				}
			}
			writer.writeFooter();
			if(!writer.initialized) {
				Logging.errMsg("could not write mail folder record " + folder.folderName);
				return;
			}
			byte[] rec = writer.Buffer;
			dropIds(old, folderID, new LocationBufferOutlookReader(ref rec));
			append(folderID, rec, writer.Length, LocationMgrBase.emailLocation);
		}

		//attachment i of the record is attachment i of the message (0-based, as AddressEmailAttachment.nThElem)
		private void indexMessage(EmailWrapper wrapper, AddressFolder folder, byte[] ids, int idStart, int idLen, DateTime date, uint msgID, uint folderID, LocationBufferOutlookWriter writer) {
			byte[] itemID = new byte[idLen];
			Array.Copy(ids, idStart, itemID, 0, idLen);
			OutlookObject obj;
			if(!wrapper.getMessage(new AddressEmail(folder.profile, itemID, folder.storeId), out obj, true) || obj == null) {
				Logging.warnMsg("could not read message in " + folder.folderName);
				return;
			}
			byte[] loc = toBytes(folderID);
			if(contentMgr.existsEntry(msgID)) {
				ensureLoc(msgID, loc);
			}
			else {
				//subject, sender, recipients and body; the addresses in them become e-mail address documents
				int len = Math.Min(ConverterMgr.convertEmail(obj, ref text), text.Length - 1);
				abstracter.writeAbstractFromEmailItem(msgID, obj);
				parseText(msgID, len, date, null);
				contentMgr.insertEmail(msgID, date, folderID, (byte)obj.type, (byte)Math.Min(obj.numAttachments, 255));
			}
			ArrayList attachments = new ArrayList();
			for(int i = 0; i < obj.numAttachments && i < 255; i++) {
				OutlookAttachment att = new OutlookAttachment();
				int n;
				uint size;
				string name, savedTo;
				if(!wrapper.getAttachment(i, ref data, out n, out size, out name, out savedTo) || name == null) {
					name = String.Empty;
				}
				att.filenameArr = utf8.GetBytes(name);
				if(name != String.Empty) {
					att.filenameID = indexName(name, date, loc);
					if(ConverterMgr.canConvertEmail(name)) {
						att.contentID = indexAttachment(n, size, name, savedTo, date, loc);
					}
				}
				attachments.Add(att);
			}
			writer.writeEmailLocation(msgID, ids, idStart, (byte)idLen, attachments);
			ProgressMonitor.addProcessedItems(1);
		}

		//attachment data is in data[0..n); savedTo: its copy on disk, if any
		private uint indexAttachment(int n, uint size, string name, string savedTo, DateTime date, byte[] loc) {
			FileType type = ContentUtils.convertExtensionToFileType(Path.GetExtension(name));
			byte[] src = data;
			byte[] key;
			if(type == FileType.Picture || type == FileType.Music) {
				if(aux == null) {
					aux = new byte[1024 + FileUtils.picIdLen];
				}
				n = type == FileType.Picture
					? FileUtils.readPicFromArray(data, n, Path.GetFileNameWithoutExtension(name).ToLower(), aux, out key)
					: FileUtils.readMp3FromArray(data, n, aux, out key);
				src = aux;
			}
			if(n <= 0) {
				return 0;
			}
			//no key: the location of a mail item gives none to decrypt with
			return indexContent(src, n, null, name, savedTo == null || savedTo == String.Empty ? null : savedTo, date, size, loc);
		}

		private LocationBufferOutlookReader readFolder(uint folderID, out byte[] buf) {
			uint ptr;
			byte bucket;
			buf = null;
			if(firstBuild || !locationMgr.getEntry(folderID, out ptr, out bucket) || locationMgr.readOldLocation(ptr, ref buf, true) < 11) {
				return null;
			}
			LocationBufferOutlookReader reader = new LocationBufferOutlookReader(ref buf);
			return reader.initialized ? reader : null;
		}

		//ids of the old folder record that the new one (null = none) no longer holds lose the location
		private void dropIds(LocationBufferOutlookReader old, uint folderID, LocationBufferOutlookReader now) {
			if(old == null) {
				return;
			}
			Hashtable keep = new Hashtable();
			if(now != null) {
				foreach(uint id in now.getAllIds()) {
					keep[id] = null;
				}
			}
			byte[] loc = toBytes(folderID);
			foreach(uint id in old.getAllIds()) {
				if(!keep.ContainsKey(id)) {
					contentMgr.removeLocation(id, loc);
				}
			}
		}

		//Url record: [0] type, [1..4] length, [5..] url UTF-8
		private void appendUrl(uint id, string url) {
			byte[] urlBytes = utf8.GetBytes(url);
			byte[] rec = new byte[5 + urlBytes.Length];
			rec[0] = (byte)LocationType.Url;
			putInt(rec, 1, rec.Length);
			urlBytes.CopyTo(rec, 5);
			append(id, rec, rec.Length, LocationMgrBase.httpLocation);
		}

		private void append(uint id, byte[] rec, int len, byte bucket) {
			locationMgr.setPositionEnd();
			uint pos = (uint)locationMgr.getPosition();
			locationMgr.write(rec, 0, len);
			locationMgr.insertPointer(id, pos, bucket);
		}

		private int readAll(Stream fs) {
			int n = 0, r;
			while(n < data.Length && (r = fs.Read(data, n, data.Length - n)) > 0) {
				n += r;
			}
			return n;
		}

		private string relOf(string path) {
			return Uri.UnescapeDataString(baseUri.MakeRelativeUri(new Uri(path)).OriginalString);
		}

		//absolute, ending in a separator
		private static string full(string path) {
			path = Path.GetFullPath(path);
			return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
		}

		private static int getInt(byte[] b, int p) {
			return (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3];
		}

		private static void putInt(byte[] b, int p, int v) {
			b[p] = (byte)(v >> 24);
			b[p + 1] = (byte)(v >> 16);
			b[p + 2] = (byte)(v >> 8);
			b[p + 3] = (byte)v;
		}

		private static byte[] toBytes(uint v) {
			return new byte[] {(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v};
		}
	}
}
