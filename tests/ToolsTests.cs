/*
 * Checks that Tools.GetOkres moves a May settlement to June's norm month under OpcjaI and OpcjaII,
 * and keeps May under Brak.
 */
using Soneta.Types;
using Xunit;

namespace dorbenor.skladnikiplac.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void GetOkres_ChoosesTheNormMonthBySettlementOption()
        {
            var maj = new FromTo(new Date(2024, 5, 1), new Date(2024, 5, 31));

            Assert.Equal(FromTo.Month(new Date(2024, 6, 1)), Tools.GetOkres(maj, TypRozliczenia.OpcjaI));
            Assert.Equal(FromTo.Month(new Date(2024, 6, 1)), Tools.GetOkres(maj, TypRozliczenia.OpcjaII));
            Assert.Equal(maj, Tools.GetOkres(maj, TypRozliczenia.Brak));
        }
    }
}
