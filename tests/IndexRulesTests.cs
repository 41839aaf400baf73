/*
 * Low-level checks of the indexer's storage and converters. ContentMgrWriter and ForwardSplitter
 * get ids and records built so that one block or key range overflows and splits. An update merge
 * is run through a full index followed by a partial one. The PDF, text, mail, MP3 and XLS
 * converters and the string hasher get handmade inputs. TempDir gives each test its own directory
 * under the temp path, and TestLibrary supplies the library, the byte helpers and the OLE
 * wrapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Synopsis.Globals;
using Synopsis.IndexerCore;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Synopsis.Tests
{
    public class IndexRulesTests
    {
        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "synopsis" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void Content_block_split_keeps_entries_and_their_additional_bytes()
        {
            string d = TempDir();
            var writer = new ContentMgrWriter(Path.Combine(d, "adr.bin"), Path.Combine(d, "content.bin"), false);
            writer.createNew();
            // ids sharing their low 12 bits land in one block, so it splits again and again
            for (uint i = 1; i <= 200; i++)
            {
                uint id = i << 12;
                // Even ids are stored as picture entries with i in their last two data bytes, and
                // odd ids as mail entries with location i * 7. Both kinds are read back after all
                // the splits.
                if (i % 2 == 0)
                    writer.insertPicasa(id, new DateTime(2005, 1, 1), 1, new byte[] { 0, 0, (byte)(i >> 8), (byte)i }, 1000);
                else
                    writer.insertEmail(id, new DateTime(2006, 1, 1), i * 7, 1, 3);
            }
            for (uint i = 1; i <= 200; i++)
            {
                byte d0 = 0, d1 = 0, d2 = 0, type = 0, numLocs = 0, msb = 0;
                bool hasData = false;
                int addtl = 0;
                Assert.True(writer.getEntry(i << 12, ref d0, ref d1, ref d2, ref type, ref numLocs, ref hasData, ref addtl, ref msb));
                Assert.Equal(i % 2 == 0 ? (byte)ContentType.PICASA_FILE : (byte)ContentType.EMAIL_FILE, type);
                // The extra bytes are reached through the addtl handle. Even ids must give i and
                // odd ones i * 7, which shows that data moved by a split stays with its entry.
                Assert.Equal(i % 2 == 0 ? i : i * 7, writer.getAddtlLocationID(addtl, 0));
            }
        }

        static byte[] Record(uint key, uint doc)
        {
            // Builds a 12-byte record with the key in bytes 2 to 4 and the document in bytes 5 to
            // 8, both big-endian. The remaining bytes are fixed.
            return new byte[] { 1, 2, (byte)(key >> 16), (byte)(key >> 8), (byte)key, (byte)(doc >> 24), (byte)(doc >> 16), (byte)(doc >> 8), (byte)doc, 1, 0, 5 };
        }

        [Fact]
        public void Forward_splitter_keeps_each_key_in_one_part()
        {
            string d = TempDir();
            string fwd = Path.Combine(d, "fwd_0.bin");
            int count = 0;
            // 40 documents times 64 keys gives 2560 records, with the keys spaced 64 apart.
            using (var f = File.Create(fwd))
                for (uint doc = 1; doc <= 40; doc++)
                    for (uint key = 0; key < 64; key++, count++)
                        f.Write(Record(key << 6, doc), 0, 12);
            using (var f = new FileStream(fwd, FileMode.Append))
                f.Write(new byte[] { 0, 0, (byte)(count >> 8), (byte)count }, 0, 4);

            int parts = new ForwardSplitter().splitTable(fwd, d, 64, 4000);
            // More than one part is required, so the split really takes place.
            Assert.True(parts > 1);
            var partOfKey = new Dictionary<uint, int>();
            int seen = 0;
            for (int p = 0; p < parts; p++)
            {
                byte[] b = File.ReadAllBytes(FileNames.getFwdFilePathSub(d, p));
                // The loop stops short of a four-byte tail, so only whole 12-byte records are
                // read.
                for (int pos = 0; pos + 4 < b.Length; pos += 12, seen++)
                {
                    uint key = (uint)(b[pos + 2] << 16 | b[pos + 3] << 8 | b[pos + 4]);
                    // A key already seen in one part must not turn up in another.
                    if (partOfKey.ContainsKey(key)) Assert.Equal(partOfKey[key], p);
                    else partOfKey[key] = p;
                }
            }
            // The parts together must hold every record, none dropped or doubled.
            Assert.Equal(count, seen);
        }

        [Fact]
        public void Update_merge_keeps_ids_sorted_and_unique()
        {
            var lib = new TestLibrary();
            for (int i = 0; i < 6; i++)
                lib.Write("f" + i + ".txt", "shared umbrella text " + i);
            Assert.DoesNotContain("ERR:", lib.Index("-fullindex", "-files"));
            lib.Write("f2.txt", "shared umbrella changed");
            lib.Write("f9.txt", "shared umbrella added");
            // The seed folder's time is updated so that the partial index treats the folder as
            // changed.
            Directory.SetLastWriteTime(lib.Seed, DateTime.Now);
            Assert.DoesNotContain("ERR:", lib.Index("-partialindex", "-files"));
            List<uint> ids = lib.FindIds("umbrella");
            // The id list must equal its own sorted, distinct copy, meaning it is ascending with
            // no duplicates after the merge.
            Assert.Equal(ids.Distinct().OrderBy(x => x), ids);
            // Six original files plus the added f9 give 7; the changed f2 must not be counted
            // twice.
            Assert.Equal(7, lib.Find("umbrella").Count);
        }

        [Fact]
        public void Pdf_text_comes_back_through_the_wrapper()
        {
            string d = TempDir();
            var pdf = new PdfDocumentBuilder();
            pdf.AddPage(PageSize.A4).AddText("quiet harbour", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
            File.WriteAllBytes(Path.Combine(d, "a.pdf"), pdf.Build());
            var text = new byte[5000000];
            // process writes UTF-8 text into the buffer and returns its byte count; a missing file
            // gives 0.
            int n = new ConverterPdf().process(Path.Combine(d, "a.pdf"), text);
            Assert.Contains("quiet harbour", System.Text.Encoding.UTF8.GetString(text, 0, n));
            Assert.Equal(0, new ConverterPdf().process(Path.Combine(d, "missing.pdf"), text));
        }

        [Fact]
        public void Text_keeps_plus_signs_and_latin1_letters_and_mail_text_is_cut_between_whole_chars()
        {
            var text = new byte[100];
            byte[] txt = Encoding.GetEncoding("iso-8859-1").GetBytes("c+d caf\u00e9");
            // The é arrives as one Latin-1 byte and leaves as UTF-8, the plus sign is kept, and
            // the converter appends a blank.
            Assert.Equal("c+d caf\u00e9 ", Encoding.UTF8.GetString(text, 0, new ConverterTxt().process(txt, txt.Length, text)));
            var buf = new byte[0];
            // The body ends with a four-byte UTF-8 character near the size limit. The returned
            // length shows where the text is cut, which must fall between whole characters.
            Assert.Equal(999999, ConverterMgr.convertEmail(new OutlookObject { body = new string('a', 999996) + "\U0001F600" }, ref buf));
        }

        [Fact]
        public void Id3v23_frames_of_128_bytes_and_a_last_frame_at_the_tag_end_are_read()
        {
            // Builds a tag header, a TXXX frame holding kiwi, and a TIT2 frame holding mango at
            // the tag's end, followed by zero padding.
            byte[] mp3 = TestLibrary.Ascii("ID3").Concat(new byte[] { 3, 0, 0, 0, 0, 1, 98 })
                .Concat(TestLibrary.Ascii("TXXX")).Concat(new byte[] { 0, 0, 0, 200, 0, 0, 0 }).Concat(TestLibrary.Ascii("kiwi".PadRight(199)))
                .Concat(TestLibrary.Ascii("TIT2")).Concat(new byte[] { 0, 0, 0, 6, 0, 0, 0 }).Concat(TestLibrary.Ascii("mango")).Concat(new byte[300]).ToArray();
            var text = new byte[1000];
            string conv = Encoding.UTF8.GetString(text, 0, new ConverterMp3().process(mp3, mp3.Length, text));
            Assert.Contains("kiwi", conv);
            Assert.Contains("mango", conv);
            string tags = null;
            // The same tag must also yield both texts through extractID3v2 directly.
            Assert.True(IDv3Extract.extractID3v2(mp3, 0, mp3.Length, ref tags));
            Assert.Contains("kiwi", tags);
            Assert.Contains("mango", tags);
        }

        [Fact]
        public void Xls_strings_after_an_empty_one_and_after_runs_split_by_a_continue_record_are_read()
        {
            // "", "lemon" with two formatting runs of which the second lies in the CONTINUE record, "quince"
            byte[] xls = TestLibrary.Ole(new byte[] { 0xFC, 0 }.Concat(TestLibrary.Le(25, 2)).Concat(TestLibrary.Le(3, 4)).Concat(TestLibrary.Le(3, 4))
                .Concat(new byte[] { 0, 0, 0, 5, 0, 8, 2, 0 }).Concat(TestLibrary.Ascii("lemon")).Concat(new byte[4])
                .Concat(new byte[] { 0x3C, 0, 13, 0, 0, 0, 0, 0, 6, 0, 0 }).Concat(TestLibrary.Ascii("quince")).ToArray());
            var text = new byte[1000];
            // Each string, the empty one included, ends with a carriage return, so the leading \r
            // shows the empty string was kept.
            Assert.Equal("\rlemon\rquince\r", Encoding.UTF8.GetString(text, 0, new ConverterXls().process(xls, xls.Length, text)));
        }

        [Fact]
        public void String_ids_hash_the_lowercase_form_even_when_it_needs_more_bytes()
        {
            // The lowercase form of U+023A needs more UTF-8 bytes than the capital, so the
            // lowercased text is longer in bytes than the input.
            string upper = new string('\u023A', 300);
            var res = new byte[4];
            new Hasher().getHashID32string(upper, res, 0);
            uint id = new Hasher().getHashID32string(upper);
            Assert.Equal(new Hasher().getHashID32string(upper.ToLowerInvariant()), id);
            // The buffer overload must write the same id big-endian into res.
            Assert.Equal(id, (uint)(res[0] << 24 | res[1] << 16 | res[2] << 8 | res[3]));
        }
    }
}
