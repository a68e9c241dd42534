using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

// The runs share the program's system-wide mutex, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydeRex.Tests
{
    public class HostprocFilterTests : IClassFixture<Database>
    {
        // Main returns -1; Linux reports its low byte.
        const int Refused = 255;
        static readonly string[] Trailer = { "*TRAILER", "0000000042" };
        readonly int _port;

        public HostprocFilterTests(Database db)
        {
            _port = db.Port;
        }

        /// <summary>
        /// A section: its header, the section name in columns 35-48, then its records.
        /// </summary>
        static string[] Section(string name, params string[] records)
        {
            // The name is padded to 14 characters, so 'LOAD  ITEM' (10) gains four spaces and the
            // date starts at column 49.
            return new[] { "*HEADER   20261213", new string(' ', 35) + name.PadRight(14) + "20261213" }.Concat(records).ToArray();
        }

        /// <summary>
        /// A record with the supplier code id at offset at, all else 9s.
        /// </summary>
        static string Record(int at, string id)
        {
            // The id starts at index at: Record(31, "05") is 'R', 30 nines, "05" at indexes 31-32,
            // then 20 nines, 53 characters in all.
            return "R" + new string('9', at - 1) + id + new string('9', 20);
        }

        static string AssertRefused(Install install, string logged)
        {
            Assert.Equal(Refused, install.Run(out string output));
            Assert.Contains(logged, output);
            return output;
        }

        /// <summary>
        /// The cases are a Store install, a keep list of commas only, and a HostprocDir under Root
        /// that Install never creates.
        /// </summary>
        [Theory]
        [InlineData("Store", "05", "hostproc", "HostprocFilter only works for InstallType 'SS' or 'HQ'")]
        [InlineData("HQ", ",,", "hostproc", "No supplier ids configured in 'KeepSuppliers' config file entry")]
        [InlineData("HQ", "05", "missing", "Configured HostprocDir")]
        public void RefusesBadSettings(string installType, string keep, string hostprocDir, string logged)
        {
            using (Install install = new Install(_port, installType, keep, hostprocDir))
                AssertRefused(install, logged);
        }

        [Fact]
        public void RefusesSecondInstance()
        {
            // Holding the mutex named after the entry assembly, HostprocFilter, makes the
            // program's WaitOne(0) fail.
            using (Install install = new Install(_port))
            using (Mutex held = new Mutex(true, @"Global\HostprocFilter"))
                AssertRefused(install, "Another instance of HostprocFilter is already running");
        }

        [Fact]
        public void RefusesDatabaseLogin()
        {
            using (Install install = new Install(_port, password: "wrong"))
                AssertRefused(install, "Login failed for user 'hostproc'.");
        }

        [Fact]
        public void FiltersArchivesAndStartsLoader()
        {
            // SS install with the default keep list "05,7" and no loader beside the program.
            using (Install install = new Install(_port, "SS"))
            {
                // Each rule keeps its record with a listed id at its offset and drops one with another id.
                var rules = new (string Section, int At, string Id)[]
                {
                    ("ADDRPLITEM", 31, "05"), ("LOAD  FCOST", 21, " 7"), ("ADDRPLCSTBRK", 58, "05"),
                    ("REMOVEALLOW", 58, "7 "), ("LOAD  FPRICE", 62, "05"), ("ADD   DELSCHED", 11, "7")
                };
                string[] whole = Section("ADDRPLPRODNT", "note one", "note two");
                // Each rule section gets a kept record and an 06 record, followed by a LOAD  ITEM
                // section holding only an 06 record, a notes section and the trailer.
                install.AddZip("a.zip", "a.txt", rules.SelectMany(r => Section(r.Section, Record(r.At, r.Id), Record(r.At, "06")))
                    .Concat(Section("LOAD  ITEM", Record(31, "06"))).Concat(whole).Concat(Trailer).ToArray());

                // With no loader present, the run is still expected to exit 0 after reporting the
                // loader missing.
                Assert.Equal(0, install.Run(out string output));
                Assert.Contains("CTS_Hostproc.exe not found", output);
                // The LOAD  ITEM section vanishes, header included, because none of its records is
                // kept; the notes section passes whole.
                string[] expected = rules.SelectMany(r => Section(r.Section, Record(r.At, r.Id))).Concat(whole).Concat(Trailer).ToArray();
                Assert.Equal(new[] { "a.zip" }, Directory.GetFiles(install.Filtered).Select(Path.GetFileName));
                // Splitting on both '\r' and '\n' and dropping empty strings compares lines
                // whatever the line endings.
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(install.Filtered, "a.zip")))
                    Assert.Equal(expected, new StreamReader(zip.GetEntry("a.txt").Open()).ReadToEnd().Split('\n', '\r').Where(l => l != ""));
                Assert.True(File.Exists(Path.Combine(install.Original, "a.zip")));
                Assert.Empty(Directory.GetFiles(install.Hostproc));

                install.AddLoader();
                string[] note = Section("ADDRPLPRODNT", "note").Concat(Trailer).ToArray();
                install.AddZip("a.zip", "a.txt", note);
                // AddZip opens the zip in Update mode, so b.txt joins a.txt in the same zip.
                install.AddZip("a.zip", "b.txt", note);
                Assert.Equal(0, install.Run(out output));
                // original already holds a.zip from the first run, so the second copy is expected
                // as a.zip.1.
                Assert.True(File.Exists(Path.Combine(install.Original, "a.zip.1")));
                // Every entry of a multi-entry zip goes into the filtered zip, none stays loose.
                Assert.Equal(new[] { "a.zip" }, Directory.GetFiles(install.Filtered).Select(Path.GetFileName));
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(install.Filtered, "a.zip")))
                    Assert.Equal(new[] { "a.txt", "b.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                int processed = output.IndexOf("1 files processed");
                // The loader's line must follow the processed count and name Bin as its folder;
                // output serves as the failure message.
                Assert.True(processed > 0 && output.IndexOf("CTS_Hostproc stand-in ran in " + install.Bin) > processed, output);
            }
        }

        [Fact]
        public void ArchivesFileThatKeepsNothing()
        {
            using (Install install = new Install(_port))
            {
                // With no record kept, nothing lands in filtered, yet the input is still archived.
                install.AddZip("a.zip", "a.txt", Section("LOAD  ITEM", Record(31, "06")).Concat(Trailer).ToArray());
                Assert.Equal(0, install.Run(out _));
                Assert.Empty(Directory.GetFiles(install.Filtered));
                Assert.True(File.Exists(Path.Combine(install.Original, "a.zip")));
            }
        }

        [Fact]
        public void RefusesFileItCannotFilter()
        {
            using (Install install = new Install(_port))
            {
                // The loader is present so that its absence from the output shows that a refusal
                // does not start it.
                install.AddLoader();
                install.AddZip("a.zip", "a.txt", Section("ADDRPLBOGUS", "record").Concat(Trailer).ToArray());
                // 'ADDRPLBOGUS' is 11 characters, padded to 14, hence the three trailing spaces in
                // the expected text.
                string output = AssertRefused(install, "Unknown section 'ADDRPLBOGUS   '");
                Assert.True(File.Exists(Path.Combine(install.Hostproc, "a.zip")));
                Assert.DoesNotContain("CTS_Hostproc stand-in ran", output);

                File.Delete(Path.Combine(install.Hostproc, "a.zip"));
                // The entry name climbs out of its folder with '../'; the run must refuse it,
                // write no Root/x.txt and archive nothing.
                install.AddZip("b.zip", "../x.txt", Section("ADDRPLPRODNT", "note").Concat(Trailer).ToArray());
                AssertRefused(install, "is outside of");
                Assert.False(File.Exists(Path.Combine(install.Root, "x.txt")));
                Assert.Empty(Directory.GetFiles(install.Original));
            }
        }
    }
}
