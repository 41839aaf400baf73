/*
 * Builds throwaway libraries for the tests and reads their index files directly. The constructor
 * makes a temp root with a docs seed folder, a library config over that folder and a one-entry
 * tasklist. WithAllKinds fills the seed with one small file per kind, each carrying its own word.
 * Index and Run start the console programs under mono and return only the log files that appeared
 * during the run. Find and FindIds look up a whole word through the pointer table, a reverse file,
 * the content table and the location table, reading whichever of the two index versions IsA
 * selects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Synopsis.Globals;
using Synopsis.IndexerCore;
using Synopsis.SearchCore;
using UglyToad.PdfPig.Writer;
using UglyToad.PdfPig.Content;
using Xunit;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace Synopsis.Tests
{
    /// <summary>
    /// A seed folder of every file kind, a library over it as the wizard creates it, a tasklist,
    /// and the programs run on it as a user runs them.
    /// </summary>
    public class TestLibrary
    {
        /// <summary>
        /// The folder of the test assembly; Run starts the programs from here.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(TestLibrary).Assembly.Location);
        public string Root, Seed, Lib, Tasklist;

        static TestLibrary()
        {
            // Runs once per test process before any library is created, so every TestLibrary
            // shares the user files and config loaded here.
            ConfigMgr.copyUserFiles();
            ConfigMgr.init();
        }

        /// <summary>
        /// A temp folder, with the user's files set up as the wizard leaves them.
        /// </summary>
        public static string NewRoot()
        {
            // A GUID in N form is 32 hex digits with no hyphens, so each call gets a fresh folder;
            // nothing here deletes it afterwards.
            string root = Path.Combine(Path.GetTempPath(), "synopsis" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        public TestLibrary(bool indexFiles = true, bool indexEmails = false, ArrayList excludeFolders = null, bool indexIeCache = false)
        {
            Root = NewRoot();
            Seed = Path.Combine(Root, "docs");
            Lib = Path.Combine(Root, "lib");
            Directory.CreateDirectory(Seed);
            Directory.CreateDirectory(Lib);
            // The seed folder is the library's only folder, and a null exclude list becomes an
            // empty one.
            LibCreator.createLibConfig(Lib, false, indexFiles, new ArrayList { Seed }, indexEmails, excludeFolders ?? new ArrayList(), indexIeCache, true, true, "test");
            var tasks = new IndexerTasklist();
            tasks.addPath(Lib);
            Tasklist = Path.Combine(Root, "tasklist.xml");
            SerializerUtils.serializeXml(tasks, Tasklist);
        }

        public static TestLibrary WithAllKinds()
        {
            var t = new TestLibrary();
            t.Write("notes.txt", "alpha bravo report");
            t.Write("page.html", "<html><head><title>Greeting</title></head><body>hello charlie &amp; delta</body></html>");
            var pdf = new PdfDocumentBuilder();
            pdf.AddPage(PageSize.A4).AddText("portable zebra", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
            File.WriteAllBytes(Path.Combine(t.Seed, "paper.pdf"), pdf.Build());
            // Wraps a hand-built body in Ole. Le(13, 4) gives the four-byte little-endian length
            // of the 13-character text that follows it.
            File.WriteAllBytes(Path.Combine(t.Seed, "slides.ppt"), Ole(new byte[] { 0, 0, 0, 0, 0xA8, 0x0F }.Concat(Le(13, 4)).Concat(Ascii("papaya slides")).ToArray()));
            // The body holds a two-byte length of 24 (8 + 3 + 13), then fields built with Le, then
            // the 13-character text quebec sheets.
            File.WriteAllBytes(Path.Combine(t.Seed, "sheet.xls"), Ole(new byte[] { 0xFC, 0 }.Concat(Le(8 + 3 + 13, 2)).Concat(Le(1, 4)).Concat(Le(1, 4)).Concat(Le(13, 2)).Concat(new byte[] { 0 }).Concat(Ascii("quebec sheets")).ToArray()));
            var mp3 = new byte[2000];
            // The last 128 bytes of the otherwise all-zero file begin with TAG followed by the
            // title text.
            Encoding.ASCII.GetBytes("TAGromeo song").CopyTo(mp3, mp3.Length - 128);
            File.WriteAllBytes(Path.Combine(t.Seed, "music.mp3"), mp3);
            using (var bmp = new Bitmap(64, 48))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SkyBlue);
                // A plain 64×48 sky-blue JPEG with no words in it, so the tests find it by its
                // name.
                bmp.Save(Path.Combine(t.Seed, "photo.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            t.Write("link.url", "[InternetShortcut]\r\nURL=http://example.org/page\r\n");
            t.Write("picasa.ini", "[photo.jpg]\r\ndescription=sunset sierra\r\n");
            return t;
        }

        internal static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }
        /// <summary>
        /// Writes v as n little-endian bytes and drops any higher bytes: Le(24, 2) is 18 00 and
        /// Le(1, 4) is 01 00 00 00.
        /// </summary>
        internal static byte[] Le(int v, int n) { var b = new byte[n]; for (int i = 0; i < n; i++) b[i] = (byte)(v >> (8 * i)); return b; }
        internal static byte[] Ole(byte[] body)
        {
            // The first 256 bytes are zero except for the eight signature bytes at the start; the
            // body goes at offset 256, followed by 64 zero bytes.
            var b = new byte[256 + body.Length + 64];
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(b, 0);
            body.CopyTo(b, 256);
            return b;
        }

        public void Write(string name, string text)
        {
            // Encoding.UTF8 writes a three-byte byte-order mark first, so a file's size is its
            // text length plus 3.
            File.WriteAllText(Path.Combine(Seed, name), text, Encoding.UTF8);
        }

        /// <summary>
        /// Runs a program of bin/ as a user does and returns what it logged.
        /// </summary>
        public static string Run(string exe, params string[] args)
        {
            string logDir = ConfigMgr.logDir();
            // Takes a snapshot of the log folder so that only files created by this run are
            // returned; lines appended to older log files are not seen.
            var before = new HashSet<string>(Directory.GetFiles(logDir));
            // Each argument is wrapped in double quotes, so paths that contain spaces stay one
            // argument.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
                Assert.True(p.WaitForExit(120000), exe + " did not end");
            return string.Join("\n", Directory.GetFiles(logDir).Where(f => !before.Contains(f)).Select(File.ReadAllText));
        }

        public string Index(params string[] args)
        {
            return Run("IndexerConsole.exe", new[] { "-tasklist", Tasklist }.Concat(args).ToArray());
        }

        /// <summary>
        /// The names of the files whose text holds the whole word, read back with the index readers.
        /// </summary>
        public List<string> Find(string word)
        {
            var found = new List<string>();
            Read(word, found, new List<uint>());
            return found;
        }

        public List<uint> FindIds(string word)
        {
            var ids = new List<uint>();
            Read(word, new List<string>(), ids);
            return ids;
        }

        /// <summary>
        /// A file by its name, an attachment by its file name, a page by its URL, a message by its path in the store.
        /// </summary>
        public static string Name(GenericAddress adr)
        {
            if (adr is AddressFileSystem) return Path.GetFileName(((AddressFileSystem)adr).filename);
            if (adr is AddressEmailAttachment) return ((AddressEmailAttachment)adr).filename;
            if (adr is AddressUrl) return ((AddressUrl)adr).url;
            // Any address not matched above is cast to AddressEmail, and its item id is decoded as
            // UTF-8.
            return Encoding.UTF8.GetString(((AddressEmail)adr).itemId);
        }

        /// <summary>
        /// Picks version A when it exists and either B is absent or A was written no earlier than
        /// B. For example, A written after B gives true; with no A at all it gives false.
        /// </summary>
        bool IsA => File.Exists(FileNames.getVersionApath(Lib)) && (!File.Exists(FileNames.getVersionBpath(Lib)) ||
            File.GetLastWriteTime(FileNames.getVersionApath(Lib)) >= File.GetLastWriteTime(FileNames.getVersionBpath(Lib)));

        public LocationMgrBase Locations()
        {
            var locations = new LocationMgrBase(FileNames.getLocationFile(Lib), FileNames.getLocationAddressTable(Lib), FileNames.getLocationContentTable(Lib), null, true);
            // Fails the test rather than returning a reader that did not open.
            Assert.True(locations.openExisting(IsA));
            return locations;
        }

        void Read(string word, List<string> found, List<uint> ids)
        {
            bool isA = IsA;
            ArrayList words;
            byte[] key = SearchUtils.parseSearchText(word, false, out words, null);
            var pointer = new FileHashTableRead(FileNames.getPointerHeader(Lib), FileNames.getPointerContent(Lib));
            var content = new ContentMgrBase(FileNames.getContentMgrAddressTable(Lib), FileNames.getContentMgrContentTable(Lib), true);
            var locations = Locations();
            // isA is read once, so all three readers open the same version.
            Assert.True(pointer.openExistingFileHash(isA) && content.openExisting(isA));
            byte[] offset = new byte[4];
            if (!pointer.getEntry(key, offset))
                return;
            // The reverse file is chosen by masking the fifth key byte: with 8 reverse files and
            // key[4] = 0x2B (43), 43 & 7 = 3 selects file 3.
            int numRev = ConfigMgr.getLibConfig(Lib).numberReverseFiles;
            using (var rev = File.OpenRead(FileNames.getRevFilePath(Lib, key[4] & (numRev - 1))))
            {
                // The pointer entry holds the big-endian offset of the word's list in that file;
                // for example, 00 00 01 00 seeks to 256.
                rev.Position = (offset[0] << 24) | (offset[1] << 16) | (offset[2] << 8) | offset[3];
                var len = new byte[4];
                rev.Read(len, 0, 4);
                // The first four bytes of the list are its big-endian total length, counting those
                // four bytes, so a length of 16 reads 12 more bytes after them.
                var list = new byte[(len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]];
                len.CopyTo(list, 0);
                rev.Read(list, 4, list.Length - 4);
                var fwd = new RevFwderWord(list, list.Length);
                uint id = 0;
                // advanceToId from 0 gives the first id, then advanceToNext walks the rest until
                // it returns false.
                for (bool ok = fwd.advanceToId(0, ref id); ok; ok = fwd.advanceToNext(ref id))
                {
                    ids.Add(id);
                    byte d0 = 0, d1 = 0, d2 = 0, type = 0, numLocs = 0, msb = 0;
                    bool hasData = false;
                    int addtl = 0;
                    // Ids with no content entry are still reported by FindIds but add no name.
                    if (!content.getEntry(id, ref d0, ref d1, ref d2, ref type, ref numLocs, ref hasData, ref addtl, ref msb))
                        continue;
                    // E-mail address contents are reported under the fixed name address, before
                    // any of their locations.
                    if (type == (byte)ContentType.EMAIL_ADR)
                        found.Add("address");
                    for (int i = 0; i < numLocs; i++)
                    {
                        GenericAddress adr, container;
                        byte[] fileKey;
                        // Each of the numLocs locations is looked up by the id that
                        // getAddtlLocationID derives from addtl and i; a location that fails to
                        // read is skipped.
                        if (locations.readContentInfo(content.getAddtlLocationID(addtl, i), id, type == 0, false, out adr, out container, out fileKey))
                            found.Add(Name(adr));
                    }
                }
            }
        }
    }
}
