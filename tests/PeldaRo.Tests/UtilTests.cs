/*
 * Exercises Util and Strings through their public calls. One test writes a checksum onto a hex
 * row, then checks it against the split words. Others test the weather correction's air density,
 * the MD5 over a table array that is filtered by checksum type, and the switching of language
 * texts on one Strings object.
 */
using Xunit;

namespace PeldaRo.Tests
{
    /// <summary>
    /// The checksums the map file and the ECU answers rest on, and the language texts.
    /// </summary>
    public class UtilTests
    {
        /// <summary>
        /// Rows use two-, four- and eight-digit hex words, paired with size 0, 1 and 2; each ends
        /// in a space.
        /// </summary>
        [Theory]
        [InlineData(0, "01 A2 33 FF ")]
        [InlineData(1, "0102 A2B3 FFFF 8000 ")]
        [InlineData(2, "80000000 0000A2B3 ")]
        public void ChecksumCheckAcceptsAWrittenRowAndRefusesAChangedOne(int aSize, string aRow)
        {
            Util lUtil = new Util();
            string lRow = aRow;
            // The checksum is appended to lRow in place through ref, so lWords below includes it.
            lUtil.CalcAndAddCheckSum(ref lRow, (Util.DataSize)aSize, false);

            // RemoveEmptyEntries drops the empty piece left by the trailing space.
            string[] lWords = lRow.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.True(lUtil.ChecksumCheck(ref lWords));

            // Flips the last hex digit of the second word so it always differs, e.g. "A2" becomes
            // "A0" and "A0" becomes "A1".
            lWords[1] = lWords[1].Substring(0, lWords[1].Length - 1) + (lWords[1].EndsWith("0") ? "1" : "0");
            Assert.False(lUtil.ChecksumCheck(ref lWords));
        }

        [Fact]
        public void TheAirIsThinnerHigherUp()
        {
            Util lUtil = new Util();
            // Only the fourth argument differs, 1000 against 0.
            Assert.True(lUtil.WeatherCorrection(20, 1013, 50, 1000).AirDensity < lUtil.WeatherCorrection(20, 1013, 50, 0).AirDensity);
        }

        [Fact]
        public void Md5OfTheFlashTablesChangesWithACellAndIgnoresTheRamTables()
        {
            Util lUtil = new Util();
            // Slot 0 stays null, so the hash must cope with an empty first entry.
            DataTable[] lTables = new DataTable[3];
            lTables[1] = new DataTable(1, new byte[2], 4, 2, Util.DataSize.TDS_16_BITS, 0, 65535, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_FLASH);
            lTables[2] = new DataTable(2, new byte[2], 4, 2, Util.DataSize.TDS_16_BITS, 0, 65535, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_RAM);

            byte[] lBefore = lUtil.MD5CheckFlashTables(ref lTables, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_FLASH);
            // Changing the RAM-type table must leave the flash hash unchanged.
            lTables[2].m_TableData[1, 3] = 1234;
            Assert.True(lUtil.CompareMd5Checksum(lBefore, lUtil.MD5CheckFlashTables(ref lTables, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_FLASH)));
            lTables[1].m_TableData[1, 3] = 1234;
            Assert.False(lUtil.CompareMd5Checksum(lBefore, lUtil.MD5CheckFlashTables(ref lTables, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_FLASH)));
            Assert.True(lUtil.CompareMd5Checksum(lUtil.MD5CheckFlashTables(ref lTables, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_RAM),
                                                 lUtil.MD5CheckFlashTables(ref lTables, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_FLASH)));
        }

        [Fact]
        public void InitStringsGivesDutchAndEnglishTexts()
        {
            Strings lStrings = new Strings();
            // The same object is reused, so the second InitStrings must overwrite both the texts
            // and Ned.
            lStrings.InitStrings(Strings.A_LANGUAGE.AL_NEDERLANDS);
            string lDutch = lStrings.DialogSmoothenTable;
            Assert.True(lStrings.Ned);

            lStrings.InitStrings(Strings.A_LANGUAGE.AL_ENGLISH);
            Assert.False(lStrings.Ned);
            Assert.False(string.IsNullOrEmpty(lDutch));
            Assert.False(string.IsNullOrEmpty(lStrings.DialogSmoothenTable));
            Assert.NotEqual(lDutch, lStrings.DialogSmoothenTable);
            Assert.Equal(Strings.A_LANGUAGE.AL_NEDERLANDS, lStrings.ConvertToLanguage("Nederlands"));
        }
    }
}
