/*
 * Checks TigerLookup against the sample database copied next to the test binaries. The checks
 * cover opening a missing folder, exact ZIP+4 matches and the fallback to ZIP+2 and ZIP5 records.
 * They also cover empty results, plus4 codes translated through the LCD, and malformed input text.
 * The tests compare decoded record fields with fixed values, and they also check that the string
 * and numeric Lookup overloads return the same records in the same order.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace CSTiger.Tests
{
    /// <summary>
    /// Lookups on the sample database in data/; expected values come from the README's table.
    /// </summary>
    public class TigerLookupTests
    {
        /// <summary>
        /// The folder path ends with a directory separator, the same form OpenMissingFolder passes
        /// as "/no/such/folder/".
        /// </summary>
        private static readonly string dataPath =
            Path.Combine(AppContext.BaseDirectory, "data") + Path.DirectorySeparatorChar;

        /// <summary>
        /// xUnit creates a new class instance for each Fact, so each test opens its own
        /// TigerLookup.
        /// </summary>
        private readonly TigerLookup tiger = new TigerLookup(dataPath);

        [Fact]
        public void WrongFolderThrowsAndProcessGoesOn()
        {
            // ThrowsAny accepts any IOException subtype, such as a missing directory or a missing
            // file.
            Assert.ThrowsAny<IOException>(OpenMissingFolder);

            // The half-built object is finalized here; a crash there would end the test run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Keeping the construction out of line means the test method's frame holds no reference to
        /// the half-built object when GC.Collect runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenMissingFolder()
        {
            new TigerLookup("/no/such/folder/");
        }

        [Fact]
        public void ExactZipPlus4ReturnsEveryRecordDecoded()
        {
            // The text is ZIP 00601 followed by plus4 1001, and both stored records match it
            // exactly.
            var recs = tiger.Lookup("006011001");

            Assert.Equal(2, recs.Count);
            Assert.All(recs, r => Assert.Equal(TigerRec_t.Level.zip9, r.level));
            Assert.All(recs, r => Assert.Equal(1001, r.plus4));

            TigerRec_t first = recs[0];
            Assert.Equal((byte)'L', first.side);
            Assert.Equal(1005, first.block);
            Assert.Equal(956700, first.tract);
            Assert.Equal(7440, first.cmsa);
            Assert.Equal(6360, first.pmsa);
            Assert.Equal(18165273, first.latFrom);
            Assert.Equal(-66722583, first.lonFrom);
            Assert.Equal(18166000, first.latTo);
            Assert.Equal(-66721000, first.lonTo);
            // The text form is latFrom divided by a million, with an explicit sign and three
            // integer digits. For example, 18165273 becomes +018.165273, and -66722583 becomes
            // -066.722583.
            Assert.Equal("+018.165273", first.latitude);
            Assert.Equal("-066.722583", first.longitude);

            // The second record changes only side, block and tract; the rest carry over.
            TigerRec_t second = recs[1];
            Assert.Equal((byte)'B', second.side);
            Assert.Equal(1006, second.block);
            Assert.Equal(956800, second.tract);
            Assert.Equal(7440, second.cmsa);
            Assert.Equal(6360, second.pmsa);
            Assert.Equal(18165273, second.latFrom);
            Assert.Equal(-66721000, second.lonTo);

            // The numeric overload takes the ZIP without leading zeros: 601 is 00601.
            var numeric = tiger.Lookup(601, 1001);
            Assert.Equal(2, numeric.Count);
            Assert.Equal(first.block, numeric[0].block);
            Assert.Equal(second.block, numeric[1].block);
        }

        [Fact]
        public void NearMatchesFallBackToZipPlus2ThenZip()
        {
            // No record has plus4 1050, so the match falls back to plus4 codes starting with 10.
            // It returns only the first 1001 record, with block 1005.
            TigerRec_t zip7 = Assert.Single(tiger.Lookup("006011050"));
            Assert.Equal(TigerRec_t.Level.zip7, zip7.level);
            Assert.Equal(1001, zip7.plus4);
            Assert.Equal(1005, zip7.block);

            // ZIP 00602 has no plus4 starting with 50, so the match falls back to its ZIP-level
            // record, whose plus4 is 0100.
            TigerRec_t zip5 = Assert.Single(tiger.Lookup("006025000"));
            Assert.Equal(TigerRec_t.Level.zip5, zip5.level);
            Assert.Equal(100, zip5.plus4);
            Assert.Equal((byte)'L', zip5.side);
            Assert.Equal(400100, zip5.tract);
            Assert.Equal("+018.360000", zip5.latitude);
            Assert.Equal("-067.180000", zip5.longitude);
        }

        [Fact]
        public void UnknownZipGivesEmptyList()
        {
            // 00500 has an empty index entry; 99999 lies past the end of the index.
            Assert.Empty(tiger.Lookup("005000000"));
            // The numeric overload gives the same empty result for a ZIP past the index.
            Assert.Empty(tiger.Lookup(99999, 0));
        }

        [Fact]
        public void LcdEntryIsLookedUpUnderItsPlus4()
        {
            // The LCD maps 0001 and 1234 to the ZIP's first and last plus4, found at different
            // phases of its search.
            TigerRec_t a = Assert.Single(tiger.Lookup("006010001"));
            // Level stays zip9 even though the stored plus4 900 differs from the 0001 that was
            // asked for.
            Assert.Equal(TigerRec_t.Level.zip9, a.level);
            Assert.Equal(900, a.plus4);
            Assert.Equal((byte)'R', a.side);
            Assert.Equal(1010, a.block);
            Assert.Equal(0, a.cmsa);
            Assert.Equal(18180500, a.latTo);
            Assert.Equal("-066.750000", a.longitude);

            TigerRec_t d = Assert.Single(tiger.Lookup(601, 1234));
            Assert.Equal(TigerRec_t.Level.zip9, d.level);
            Assert.Equal(1060, d.plus4);
            // A blank side is stored as a space byte.
            Assert.Equal((byte)' ', d.side);
            Assert.Equal(2001, d.block);
            Assert.Equal(6361, d.pmsa);
            Assert.Equal(-66731000, d.lonTo);
            Assert.Equal("+018.170000", d.latitude);
        }

        [Fact]
        public void TextThatIsNotZipPlus4Throws()
        {
            // A four-character string is rejected as an argument, while non-digit plus4 text
            // raises a FormatException.
            Assert.ThrowsAny<ArgumentException>(() => tiger.Lookup("6011"));
            Assert.Throws<FormatException>(() => tiger.Lookup("00601abcd"));
        }
    }
}
