/*
 * Runs IndexerConsole.exe as a separate process over throwaway libraries from TestLibrary and
 * checks the results by reading the written index back with TestLibrary.Find, never through the
 * program's own search. Each test builds a fresh library. The program's log text, collected by
 * TestLibrary.Index, is the only channel for errors, so any "ERR:" in it fails a test.
 */
using System;
using System.Collections;
using System.IO;
using Synopsis.Globals;
using Xunit;

namespace Synopsis.Tests
{
    public class IndexerTests
    {
        [Fact]
        public void Full_index_of_files_finds_every_kind_by_its_text_and_name()
        {
            var lib = TestLibrary.WithAllKinds();
            // A first full run over a fresh library should produce version A of the index, which
            // is the version IsA in TestLibrary then picks for reading.
            string log = lib.Index("-fullindex", "-files");
            Assert.DoesNotContain("ERR:", log);
            Assert.True(File.Exists(FileNames.getVersionApath(lib.Lib)));
            Assert.Equal(new[] { "notes.txt" }, lib.Find("alpha"));
            Assert.Equal(new[] { "page.html" }, lib.Find("charlie"));
            Assert.Equal(new[] { "paper.pdf" }, lib.Find("zebra"));
            Assert.Equal(new[] { "slides.ppt" }, lib.Find("papaya"));
            Assert.Equal(new[] { "sheet.xls" }, lib.Find("quebec"));
            Assert.Equal(new[] { "music.mp3" }, lib.Find("romeo"));
            Assert.Equal(new[] { "picasa.ini" }, lib.Find("sierra"));
            Assert.Equal(new[] { "link.url" }, lib.Find("example"));
            // Contains rather than Equal, because other files may also hold the word; the picture
            // only has to be among them.
            Assert.Contains("photo.jpg", lib.Find("photo"));
            // A word in no file has no pointer entry, so Find returns an empty list instead of
            // failing.
            Assert.Empty(lib.Find("nowhere"));
        }

        [Fact]
        public void Partial_index_finds_added_and_changed_files_and_drops_deleted_ones()
        {
            var lib = new TestLibrary();
            lib.Write("keep.txt", "steady words");
            lib.Write("change.txt", "old walnut");
            lib.Write("gone.txt", "vanishing yankee");
            // The full run builds the baseline; the three changes after it can only be seen by the
            // partial run.
            Assert.DoesNotContain("ERR:", lib.Index("-fullindex", "-files"));
            lib.Write("new.txt", "fresh xray");
            lib.Write("change.txt", "new hazel");
            File.Delete(Path.Combine(lib.Seed, "gone.txt"));
            // Sets the folder's write time after the add, the rewrite and the delete, so that it
            // is later than the baseline run.
            Directory.SetLastWriteTime(lib.Seed, DateTime.Now);
            Assert.DoesNotContain("ERR:", lib.Index("-partialindex", "-files"));
            Assert.Equal(new[] { "new.txt" }, lib.Find("xray"));
            Assert.Equal(new[] { "change.txt" }, lib.Find("hazel"));
            // The rewritten file must lose its old words, not just gain the new ones.
            Assert.Empty(lib.Find("walnut"));
            Assert.Empty(lib.Find("yankee"));
            Assert.Equal(new[] { "keep.txt" }, lib.Find("steady"));
        }

        [Fact]
        public void Full_index_of_the_ie_cache_finds_its_pages_and_drops_those_gone()
        {
            // Only the IE cache is indexed here, and the seed folder stays empty.
            var lib = new TestLibrary(indexFiles: false, indexIeCache: true);
            string cache = Path.Combine(lib.Root, "cache");
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "a.htm"), "<html><head><title>Tulips</title></head><body>growing tulips</body></html>");
            File.WriteAllText(Path.Combine(cache, "b.htm"), "<html><head><title>Orchids</title></head><body>growing orchids</body></html>");
            File.WriteAllText(Path.Combine(cache, "p.jpg"), "<html><body>tulips picture</body></html>");
            // Each index line is a URL, a tab and a cached file name; the third entry points at a
            // picture whose body is HTML text.
            string[] lines = { "http://garden.example/tulips.html\ta.htm", "http://garden.example/orchids.html\tb.htm", "http://garden.example/tulip.jpg\tp.jpg" };
            File.WriteAllLines(Path.Combine(cache, "index.txt"), lines);
            // Set in the test process; Run starts the indexer with this process's environment, so
            // the child reads the same cache folder.
            Environment.SetEnvironmentVariable("IE_CACHE", cache);
            Assert.DoesNotContain("ERR:", lib.Index("-fullindex", "-iecache"));
            Assert.Equal(new[] { "http://garden.example/tulips.html" }, lib.Find("tulips"));
            Assert.Equal(new[] { "http://garden.example/orchids.html" }, lib.Find("orchids"));
            // Two URL locations, not three: the .jpg entry adds no page even though its file holds
            // "tulips".
            Assert.Equal(2, lib.Locations().getEntriesAll(LocationType.Url).Length);

            File.WriteAllText(Path.Combine(cache, "c.htm"), "<html><head><title>Lilies</title></head><body>growing lilies</body></html>");
            // The new index drops the tulips entry while a.htm stays on disk, so the full run must
            // remove that URL only because it is absent from the index.
            File.WriteAllLines(Path.Combine(cache, "index.txt"), new[] { lines[1], lines[2], "http://garden.example/lilies.html\tc.htm" });
            Assert.DoesNotContain("ERR:", lib.Index("-fullindex", "-iecache"));
            Assert.Empty(lib.Find("tulips"));
            Assert.Equal(new[] { "http://garden.example/orchids.html" }, lib.Find("orchids"));
            Assert.Equal(new[] { "http://garden.example/lilies.html" }, lib.Find("lilies"));

            // a later run stopped before it persisted: its marker and location rollback log are left and rolled back
            File.WriteAllText(FileNames.getInProcessApath(lib.Lib), "");
            File.WriteAllText(FileNames.getLocationRollback(lib.Lib), "");
            // The rerun lists orchids and tulips, so lilies must disappear and tulips must come
            // back.
            File.WriteAllLines(Path.Combine(cache, "index.txt"), new[] { lines[1], lines[0] });
            Assert.DoesNotContain("ERR:", lib.Index("-fullindex", "-iecache"));
            Assert.Empty(lib.Find("lilies"));
            Assert.Equal(new[] { "http://garden.example/tulips.html" }, lib.Find("tulips"));
        }

        [Theory]
        [InlineData("not exactly one type", "-fullindex")]
        [InlineData("not exactly one type", "-fullindex", "-files", "-emails")]
        [InlineData("full or partial", "-files")]
        [InlineData("full or partial", "-fullindex", "-partialindex", "-files")]
        [InlineData("can't crawl emails partially", "-partialindex", "-emails")]
        [InlineData("can't crawl ieCache partially", "-partialindex", "-iecache")]
        public void Wrong_command_lines_log_their_error_and_touch_no_index(string error, params string[] args)
        {
            // Each case starts from a complete seed, so an empty set of .bin files shows the run
            // stopped before writing anything.
            var lib = TestLibrary.WithAllKinds();
            Assert.Contains(error, lib.Index(args));
            Assert.Empty(Directory.GetFiles(lib.Lib, "*.bin"));
        }

        [Fact]
        public void Missing_tasklist_logs_its_error()
        {
            // Calls the static Run directly, which leaves out the -tasklist that Index would put
            // in front.
            Assert.Contains("need path of Indexer Tasklist", TestLibrary.Run("IndexerConsole.exe", "-fullindex", "-files"));
        }
    }
}
