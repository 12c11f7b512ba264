using Xunit;

namespace PeldaRo.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ChecksumCheckAcceptsWhatCalcAndAddCheckSumWrites()
        {
            Util lUtil = new Util();
            string lRow = "01 02 03 ";
            lUtil.CalcAndAddCheckSum(ref lRow, Util.DataSize.TDS_08_BITS, false);
            string[] lWords = lRow.Split(' ');
            Assert.True(lUtil.ChecksumCheck(ref lWords));
        }
    }
}
