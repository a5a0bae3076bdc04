using EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion;
using Xunit;

namespace Garrezo.Tests
{
    public class EDemUnitConversionTests
    {
        [Fact]
        public void LinearConverterMapsCountsOntoTheCalibratedLine()
        {
            // values 0 and 100 at counts 3 and 4003: slope 100 / 4000, so count 2003 reads 50.
            var converter = new LinearConvert();
            converter.Init();
            Assert.Equal(UnitConversionError.UCERR_NONE, converter.PreProcess(new float[] { 0f, 100f, 3f, 4003f }));
            float data = 2003f;
            converter.Convert(ref data);
            Assert.Equal(50f, data, 3);
        }
    }
}
