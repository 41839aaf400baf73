/*
 * Queries a library, indexed once per test class, through SearchAggregator and unpacks each packed
 * result into content type, date, id and file name. The Indexed fixture writes three extra files
 * that share the words brown and quick, two of them with fixed write times, runs a full index and
 * loads the aggregator. Search parses text into seed bytes, runs the query and decodes the hits,
 * and Names narrows them to one content type. Two tests build their own aggregator or SearchMgr,
 * and one of them counts this process's open descriptors under /proc to see which index files stay
 * open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Synopsis.Globals;
using Synopsis.SearchCore;
using Xunit;

namespace Synopsis.Tests
{
    /// <summary>
    /// Queries through SearchAggregator over a library IndexerConsole.exe wrote, results decoded as
    /// RenderEngine decodes them.
    /// </summary>
    public class SearchTests : IClassFixture<SearchTests.Indexed>
    {
        public class Indexed : IDisposable
        {
            public TestLibrary Lib = TestLibrary.WithAllKinds();
            public SearchAggregator Agg = new SearchAggregator();
            public Indexed()
            {
                Lib.Write("near.txt", "the quick brown fox");
                Lib.Write("apart.txt", "brown dogs are quick");
                // old.txt is set years before near.txt, and apart.txt keeps the time it was
                // written; the date filter test depends on this.
                Lib.Write("old.txt", "vintage brown quick");
                File.SetLastWriteTime(Path.Combine(Lib.Seed, "old.txt"), new DateTime(2001, 5, 5));
                File.SetLastWriteTime(Path.Combine(Lib.Seed, "near.txt"), new DateTime(2010, 3, 3));
                Lib.Index("-fullindex", "-files");
                Agg.loadSearchMgrs(new ArrayList { Lib.Lib });
                // Polls for at most 100 × 50 ms = 5 s. Later tests still run if loading never
                // finished.
                for (int i = 0; i < 100 && !Agg.LibsLoaded; i++) Thread.Sleep(50);
            }
            // its update poll would otherwise go on reloading whatever user config later tests set
            public void Dispose() { Agg.shutdown(); }
        }

        readonly Indexed ix;
        public SearchTests(Indexed ix) { this.ix = ix; }

        class Hit { public byte Type; public DateTime Date; public uint Id; public string Name; }

        List<Hit> Search(string text, bool ngram, bool isPhrase = false, SearchFilter filter = null)
        {
            ArrayList words;
            // With ngram true the text is parsed for partial-word matches, as the ngram test
            // shows; the words list is not used here.
            byte[] seeds = SearchUtils.parseSearchText(text, ngram, out words, null);
            ulong[] results = null;
            int[] stats = null;
            // Returns the hit count, with results and stats filled through ref arrays. A null
            // filter becomes a fresh SearchFilter with nothing activated.
            int n = ix.Agg.search(seeds, filter ?? new SearchFilter(), isPhrase, ref results, ref stats);
            var hits = new List<Hit>();
            for (int i = 0; i < n; i++)
            {
                // Each result packs its fields into one ulong: bits 60-63 hold the content type,
                // bits 40-59 a 20-bit date (1048575 = 2^20 - 1) and bits 8-39 the id. For example,
                // 0x1000050000002A00 gives type 1, date field 5 and id 42.
                var h = new Hit
                {
                    Type = (byte)(results[i] >> 60),
                    Date = MathUtils.longToDate((long)(results[i] >> 40) & 1048575L),
                    Id = (uint)((results[i] >> 8) & 0xFFFFFFFF)
                };
                GenericAddress adr, container;
                byte[] key;
                // The low six bits of the result go to readLocationInfo. If it returns false, Name
                // stays null, and Names then lists the null.
                if (ix.Agg.readLocationInfo(h.Id, out adr, out container, (byte)(results[i] & 63), out key))
                    h.Name = Path.GetFileName(((AddressFileSystem)adr).filename);
                hits.Add(h);
            }
            // The entries of stats must add up to the returned count.
            Assert.Equal(n, stats.Sum());
            return hits;
        }

        static string[] Names(List<Hit> hits, byte type)
        {
            return hits.Where(h => h.Type == type).Select(h => h.Name).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void Ngram_query_finds_each_file_by_part_of_a_word()
        {
            Assert.Equal(new[] { "notes.txt" }, Names(Search("alph", true), (byte)ContentType.REGULAR_FILE));
            Assert.Equal(new[] { "paper.pdf" }, Names(Search("zebr", true), (byte)ContentType.REGULAR_FILE));
            Assert.Equal(new[] { "page.html" }, Names(Search("charl", true), (byte)ContentType.REGULAR_FILE));
            Assert.Equal(new[] { "picasa.ini" }, Names(Search("sierr", true), (byte)ContentType.PICASA_FILE));
            Assert.Equal(new[] { "photo.jpg" }, Names(Search("phot", true), (byte)ContentType.PIC_FILE));
        }

        [Fact]
        public void Word_query_finds_files_with_type_date_and_id_decoded()
        {
            List<Hit> hits = Search("brown", false);
            Assert.Equal(new[] { "apart.txt", "near.txt", "old.txt" }, Names(hits, (byte)ContentType.REGULAR_FILE));
            Hit near = hits.Single(h => h.Name == "near.txt");
            DateTime date; int ext; uint size;
            Assert.True(ix.Agg.readInfoFile(near.Id, out date, out ext, out size, 0));
            Assert.Equal((int)FileType.Txt, ext);
            // .Date drops the time of day, so only the day set in the fixture is compared.
            Assert.Equal(new DateTime(2010, 3, 3), near.Date.Date);
            Assert.Equal(new[] { "slides.ppt" }, Names(Search("papaya", false), (byte)ContentType.REGULAR_FILE));
        }

        [Fact]
        public void Phrase_query_finds_words_that_stand_together()
        {
            // Only near.txt has quick directly before brown. apart.txt and old.txt hold both
            // words, but apart from each other or in the other order.
            Assert.Equal(new[] { "near.txt" }, Names(Search("quick brown", false, true), (byte)ContentType.REGULAR_FILE));
            Assert.Equal(3, Names(Search("quick brown", false, false), (byte)ContentType.REGULAR_FILE).Length);
        }

        [Fact]
        public void Filters_by_extension_and_date_restrict_the_results()
        {
            var byExt = new SearchFilter();
            byExt.activateFilterFileType();
            byExt.setValidFileType(FileType.Pdf);
            // Every file that holds brown is a .txt, so with only PDF allowed no regular-file hit
            // may remain.
            Assert.DoesNotContain(Search("brown", false, false, byExt), h => h.Type == (byte)ContentType.REGULAR_FILE);
            Assert.Equal(new[] { "paper.pdf" }, Names(Search("zebra", false, false, byExt), (byte)ContentType.REGULAR_FILE));

            var byDate = new SearchFilter();
            byDate.activateFilterDate(new DateTime(2000, 1, 1), new DateTime(2002, 1, 1));
            // The window admits only old.txt: near.txt is set years later, and apart.txt keeps the
            // time of the run.
            Assert.Equal(new[] { "old.txt" }, Names(Search("brown", false, false, byDate), (byte)ContentType.REGULAR_FILE));
        }

        [Fact]
        public void Libraries_whose_loads_end_at_the_same_time_are_all_counted_as_loaded()
        {
            var agg = new SearchAggregator();
            // not indexed yet: each load ends at once and frees its slot
            var libs = new ArrayList();
            // Sixty-four libraries are reloaded for 100 rounds, waiting up to 1 s each, which
            // makes loads that finish together likely.
            for (int i = 0; i < 64; i++) libs.Add(new TestLibrary().Lib);
            for (int round = 0; round < 100; round++)
            {
                agg.loadSearchMgrs(libs);
                for (int i = 0; i < 100 && !agg.LibsLoaded; i++) Thread.Sleep(10);
                Assert.True(agg.LibsLoaded, "round " + round);
            }
            agg.shutdown();
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buf, int size);

        static int OpenHandles(params string[] files)
        {
            var buf = new byte[4096];
            // readlink returns the target's byte length with no terminating NUL, or -1 on error,
            // so entries that vanished or are not links count as no match. A descriptor counts
            // only if its target equals one of the given absolute paths exactly.
            return Directory.GetFileSystemEntries("/proc/self/fd").Count(fd => { int n = readlink(fd, buf, buf.Length); return n > 0 && files.Contains(Encoding.UTF8.GetString(buf, 0, n)); });
        }

        [Fact]
        public void Reloading_a_library_indexed_again_closes_the_files_of_the_old_readers()
        {
            var lib = new TestLibrary();
            lib.Write("first.txt", "amber");
            lib.Index("-fullindex", "-files");
            string[] files = { FileNames.getAbstractFile(lib.Lib), FileNames.getLocationFile(lib.Lib) };
            uint id = lib.FindIds("amber")[0];
            // the readers FindIds left open are closed by their finalizers, not later during the test
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The baseline is taken after the finalizers ran, so only the readers of this
            // SearchMgr change the count.
            int before = OpenHandles(files);
            var mgr = new SearchMgr(lib.Lib, 0);
            Assert.Equal(int.MaxValue, mgr.init());
            byte[] content = null, key;
            GenericAddress adr, container;
            Assert.True(mgr.readLocationInfo(id, out adr, out container, out key) && mgr.readAbstract(id, ref content, key) > 0);
            // Reading a location and an abstract opens one handle on each of the two files.
            Assert.Equal(before + 2, OpenHandles(files));
            lib.Write("later.txt", "xenon");
            lib.Index("-partialindex", "-files");
            mgr.checkUpdate();
            // After a partial run, checkUpdate must bring the count back to the baseline, and the
            // same id must still read its abstract afterwards.
            Assert.Equal(before, OpenHandles(files));
            Assert.True(mgr.readAbstract(id, ref content, key) > 0);
            mgr.Dispose();
        }

        [Fact]
        public void Unknown_word_and_empty_query_return_nothing()
        {
            Assert.Empty(Search("xylophonist", false));
            ulong[] results = null;
            int[] stats = null;
            // Null seeds are accepted and give zero hits rather than an exception.
            Assert.Equal(0, ix.Agg.search(null, new SearchFilter(), false, ref results, ref stats));
        }
    }
}
