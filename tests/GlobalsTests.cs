/*
 * Checks the Synopsis.Globals helpers: the static logger with and without an ILogging
 * implementation, text lookup, command-line parsing, a named semaphore held by a second process,
 * UTF-8 and entity decoding, the in-memory hash with its block splits and per-iteration subsets,
 * encryption, and the stored trial date. The semaphore test starts this test assembly again under
 * mono and expects that process to print "taken" and then keep the semaphore until a line arrives
 * on its standard input.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Synopsis.Globals;
using Xunit;

namespace Synopsis.Tests
{
    public class GlobalsTests
    {
        /// <summary>
        /// Keeps only the last message with a level prefix, so an assertion can check both the text
        /// and which method Logging forwarded to.
        /// </summary>
        class Recorder : ILogging
        {
            public string last;
            public string getLastErrorMsgs() { return last; }
            public bool getErrorScenario(out string msg, out string resolution) { msg = resolution = last; return true; }
            public void errMsg(string text, Exception ex) { last = "ERR " + text; }
            public void warnMsg(string text, Exception ex) { last = "WARN " + text; }
            public void infoMsg(string text, Exception ex) { last = "INFO " + text; }
            public void transmitErrorMsg() { }
        }

        [Fact]
        public void Logging_works_before_and_after_a_logger_is_set()
        {
            // Starts with no logger: errMsg and warnMsg must still work, and getLastErrorMsgs must
            // still return the error text.
            Logging.setLogger(null);
            Logging.errMsg("first error");
            Logging.warnMsg("a warning", new Exception("x"));
            Assert.Contains("first error", Logging.getLastErrorMsgs());

            var rec = new Recorder();
            Logging.setLogger(rec);
            Logging.errMsg("second", null);
            Assert.Equal("ERR second", rec.last);
            Logging.infoMsg("third");
            // Once a logger is set, getLastErrorMsgs is answered by the recorder, which returns
            // its last message even when that message is an info line.
            Assert.Equal("INFO third", Logging.getLastErrorMsgs());
            // Logging is static and shared, so it is reset here to keep other tests on the default
            // logger.
            Logging.setLogger(null);
        }

        [Fact]
        public void ContentAccess_gives_texts_and_the_key_when_unknown()
        {
            string text = ContentAccess.getString("show_next");
            Assert.False(string.IsNullOrEmpty(text));
            Assert.NotEqual("show_next", text);
            // An unknown key comes back unchanged rather than as null or empty.
            Assert.Equal("no_such_key", ContentAccess.getString("no_such_key"));
        }

        [Fact]
        public void ArgumentParser_reads_the_indexer_and_wizard_command_lines()
        {
            // The path with a blank stays one value because it arrives as one array element. Keys
            // are looked up without their leading dash.
            var indexer = new ArgumentParser(new[] { "-tasklist", "/tmp/t list.xml", "-fullindex", "-files" });
            Assert.Equal("/tmp/t list.xml", indexer["tasklist"]);
            Assert.True(indexer.ContainsKey("fullindex") && indexer.ContainsKey("files"));
            Assert.False(indexer.ContainsKey("partialindex"));

            var wizard = new ArgumentParser(new[] { "-prefs", "-About" });
            Assert.True(wizard.ContainsKey("prefs"));
            Assert.True(wizard.ContainsKey(FileUtils.PrefPanelName[(int)FileUtils.PrefPanel.Messages]));
            // A flag given without a value maps to an empty string, not to null.
            Assert.Equal(string.Empty, wizard["prefs"]);
        }

        [Fact]
        public void Semaphore_held_by_one_process_is_refused_to_a_second()
        {
            string name = "synopsis_test_" + Guid.NewGuid().ToString("N");
            // Runs this test assembly as a separate mono process, passing the semaphore name. The
            // holder announces itself with a "taken" line and lets go after a line on its standard
            // input.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + name)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var holder = Process.Start(psi))
            {
                Assert.Equal("taken", holder.StandardOutput.ReadLine());
                var mine = new Synopsis.Globals.Semaphore(name);
                // A timed take throws while the other process holds the semaphore, and the local
                // status stays eFree.
                Assert.ThrowsAny<Exception>(() => mine.take(300));
                Assert.Equal(SemaphoreState.eFree, mine.Status);
                // Any line releases the holder. Waiting for its exit makes sure the semaphore is
                // free before the second take.
                holder.StandardInput.WriteLine();
                holder.WaitForExit();
                mine.take(2000);
                Assert.Equal(SemaphoreState.TAKEN, mine.Status);
                mine.release();
                mine.close();
            }
        }

        [Fact]
        public void TextUtils_decodes_multibyte_text_and_entities()
        {
            byte[] b = Encoding.UTF8.GetBytes("aä€&amp;&#228;&lt;");
            var sb = new StringBuilder();
            int pos = 0;
            char c = ' ';
            while (pos < b.Length)
            {
                // Ampersands go to the entity decoder and all other bytes to the UTF-8 decoder.
                // Both move pos past the bytes they consumed and put the character into c.
                if (b[pos] == '&') TextUtils.getNextHtmlSpecialChar(b, ref pos, b.Length, ref c);
                else TextUtils.getNextUtf8Char(b, ref pos, b.Length, ref c);
                sb.Append(c);
            }
            Assert.Equal("aä€&ä<", sb.ToString());

            // This is a truncated three-byte sequence. The test only checks that the decoder
            // advances and stays inside the buffer, so a loop over it can neither stall nor
            // overrun.
            byte[] cut = { 0xE2, 0x82 };
            pos = 0;
            TextUtils.getNextUtf8Char(cut, ref pos, cut.Length, ref c);
            Assert.True(pos > 0 && pos <= cut.Length);

            byte[] dest = new byte[8];
            // Writing at offset 1 checks that the offset is honoured; n is the number of bytes
            // written.
            int n = TextUtils.writeUtf8Char(dest, 1, '€');
            Assert.Equal("€", Encoding.UTF8.GetString(dest, 1, n));
        }

        [Fact]
        public void MemoryHash_inserts_splits_removes_and_gives_subsets()
        {
            var hash = new MemoryHash("unused_a", "unused_c", false);
            hash.createNew();
            // ids sharing the low byte land in one block first, so the block splits many times
            for (uint i = 0; i < 3000; i++)
                hash.insertPointer((i << 8) | 5, (i % 2 == 0 ? 0u : 3u) << 28 | i);
            // Inserting an existing id replaces its pointer, so id 7 now reads 0xBEEF. That is why
            // the check loop skips 7.
            hash.insertPointer((7u << 8) | 5, 0x0000BEEF);
            uint p = 0;
            Assert.True(hash.getEntry((7u << 8) | 5, ref p));
            Assert.Equal(0x0000BEEFu, p);
            for (uint i = 0; i < 3000; i++)
            {
                if (i == 7) continue;
                Assert.True(hash.getEntry((i << 8) | 5, ref p));
                Assert.Equal((i % 2 == 0 ? 0u : 3u) << 28 | i, p);
            }
            // Removal returns true once and false for an id that is already gone. The neighbouring
            // id 11 must survive.
            Assert.True(hash.removeEntry((10u << 8) | 5));
            Assert.False(hash.removeEntry((10u << 8) | 5));
            Assert.False(hash.getEntry((10u << 8) | 5, ref p));
            Assert.True(hash.getEntry((11u << 8) | 5, ref p));

            // bucket 0 is due at every iteration, bucket 3 every 8th
            ArrayList at0 = hash.getEntriesSubset(0, 1, 0);
            ArrayList at1 = hash.getEntriesSubset(1, 1, 0);
            // Id 12 has an even i, so it is in bucket 0 and must appear at iteration 1 as well.
            Assert.True(at1.Contains((12u << 8) | 5));
            Assert.False(at0.Contains((10u << 8) | 5));
            int bucket3 = 0;
            for (int it = 0; it < 8; it++)
                foreach (uint id in hash.getEntriesSubset(it, 1, 0))
                    if ((id >> 8) % 2 == 1 && id >> 8 != 7) bucket3++;
            // There are 1500 odd values of i below 3000; 7 is excluded because its replaced
            // pointer moved it to bucket 0, which leaves 1499. The eight iterations together must
            // yield exactly that many.
            Assert.Equal(1499, bucket3);
        }

        [Fact]
        public void Encrypted_output_survives_the_next_encryption()
        {
            byte[] key = new byte[32], first, second, plain;
            int firstLen, secondLen, plainLen;
            Assert.True(Crypter.encrypt(key, Encoding.ASCII.GetBytes("first message"), 0, 13, out first, out firstLen));
            // The first ciphertext is decrypted only after a second encryption, so the second call
            // must not disturb the buffer returned by the first.
            Assert.True(Crypter.encrypt(key, Encoding.ASCII.GetBytes("second, longer message"), 0, 22, out second, out secondLen));
            Assert.True(Crypter.decrypt(key, first, 0, firstLen, out plain, out plainLen));
            Assert.Equal("first message", Encoding.ASCII.GetString(plain, 0, plainLen));
        }

        [Fact]
        public void Trial_date_is_read_back_after_it_is_written()
        {
            var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion");
            // The value is deleted first, so the first read of TPer starts with nothing stored.
            key.DeleteValue("clmID", false);
            DateTime first = ConfigMgr.TPer;
            Thread.Sleep(50);
            DateTime second = ConfigMgr.TPer;
            Thread.Sleep(50);
            Assert.Equal(second, ConfigMgr.TPer);
            // Later reads return the stored date rather than a newer current time.
            Assert.True(second <= first);
            Assert.False(ConfigMgr.isTPerXP());
        }
    }
}
