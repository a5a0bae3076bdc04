using System;
using EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using Xunit;

namespace Garrezo.Tests
{
    public class EDemUnitConversionTests
    {
        // Init, PreProcess with the calibration, then Convert of one raw value: as 013's Interpolate does.
        private static float Run(UnitType type, float[] cal, float raw, out UnitConversionError error)
        {
            var converter = UnitConvert.GetConverter(type);
            Assert.Equal(UnitConversionError.UCERR_NONE, converter.Init());
            Assert.Equal(UnitConversionError.UCERR_NONE, converter.PreProcess(cal));
            error = converter.Convert(ref raw);
            return raw;
        }

        private static float Run(UnitType type, float[] cal, float raw)
        {
            UnitConversionError error;
            var value = Run(type, cal, raw, out error);
            Assert.Equal(UnitConversionError.UCERR_NONE, error);
            return value;
        }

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

        [Fact]
        public void GetConverterPicksTheFamilyOfEachUnitAndRejectsCurrent()
        {
            Assert.IsType<LinearConvert>(UnitConvert.GetConverter(UnitType.UTYPE_DIRECT));
            Assert.IsType<GaugePressureConvert>(UnitConvert.GetConverter(UnitType.UTYPE_PRGAUGE_BAR));
            Assert.IsType<PressureConvert>(UnitConvert.GetConverter(UnitType.UT_DEFAULT));
            Assert.IsType<TemperatureConvert>(UnitConvert.GetConverter(UnitType.CasingPressureTempFreqBP));
            Assert.IsType<HDBatteryConvertLow>(UnitConvert.GetConverter(UnitType.HDBatteryVoltageBP));
            Assert.IsType<HDBatteryConvertHigh>(UnitConvert.GetConverter(UnitType.HDBatteryVoltageLow));
            Assert.IsType<UnitConvertBase>(UnitConvert.GetConverter(UnitType.UTYPE_RPM));
            Assert.Throws<InvalidOperationException>(() => UnitConvert.GetConverter(UnitType.UTYPE_CURRENT));
            Assert.Throws<InvalidOperationException>(() => UnitConvert.GetConverter(UnitType.UT_EEG));
        }

        [Fact]
        public void LinearConverterRefusesEqualCounts()
        {
            var converter = UnitConvert.GetConverter(UnitType.UTYPE_SIGNALCURRENT);
            converter.Init();
            Assert.Equal(UnitConversionError.UCERR_BAD_CALIBRATIONS, converter.PreProcess(new float[] { 0f, 100f, 3f, 3f }));
        }

        [Fact]
        public void GaugePressureAddsTheOffsetOfSlot4()
        {
            // line through (3, 0) and (4003, 100) reads 50 at 2003, plus offset 10.
            Assert.Equal(60f, Run(UnitType.UTYPE_PRGAUGE_PSI, new float[] { 0f, 100f, 3f, 4003f, 10f }, 2003f), 3);
        }

        [Fact]
        public void QuadraticFitsThreePoints()
        {
            // values 1, 4, 9 at counts 1, 2, 3: y = x^2, so count 4 reads 16.
            Assert.Equal(16f, Run(UnitType.UTYPE_BATPCTLI, new float[] { 1f, 4f, 9f, 1f, 2f, 3f }, 4f), 3);
        }

        [Fact]
        public void PressureIsTheQuadraticLessTheTrim()
        {
            // y = x^2 less trim 1 in slot 6: count 4 reads 15.
            Assert.Equal(15f, Run(UnitType.UTYPE_MMHG, new float[] { 1f, 4f, 9f, 1f, 2f, 3f, 1f }, 4f), 3);
        }

        [Fact]
        public void PolynomialEvaluatesTheCoefficientsHighestPowerFirst()
        {
            // order 2: 3x^2 + 4x + 5 at x = 2 is 25.
            Assert.Equal(25f, Run(UnitType.UT_POLYNOMIAL, new float[] { 2f, 3f, 4f, 5f }, 2f), 3);
            var converter = UnitConvert.GetConverter(UnitType.UTYPE_POLYNOMIAL);
            converter.Init();
            Assert.Equal(UnitConversionError.UCERR_BAD_CALIBRATIONS, converter.PreProcess(new float[] { 9f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }));
        }

        [Fact]
        public void VoltageDividesBySlot4AndRefusesZero()
        {
            Assert.Equal(5f, Run(UnitType.UTYPE_SIGNAL10V, new float[] { 0f, 0f, 0f, 0f, 0.5f }, 2.5f), 3);
            var converter = UnitConvert.GetConverter(UnitType.UTYPE_VOLTS);
            converter.Init();
            Assert.Equal(UnitConversionError.UCERR_BAD_CALIBRATIONS, converter.PreProcess(new float[] { 0f, 0f, 0f, 0f, 0f }));
        }

        [Fact]
        public void TemperatureReadsTheCalibrationTemperaturesAtTheCalibrationResistances()
        {
            // 10000 ohm at 35 C and 8000 ohm at 39 C: the beta curve passes through both points.
            var cal = new float[] { 0f, 10000f, 8000f, 35f, 39f };
            Assert.Equal(35f, Run(UnitType.UTYPE_CELSIUS, (float[])cal.Clone(), 10000f), 2);
            Assert.Equal(39f, Run(UnitType.UTYPE_CELSIUS, (float[])cal.Clone(), 8000f), 2);
        }

        [Fact]
        public void BatteryGivesVoltsOrDaysAndFlagsSleepAfter250Readings()
        {
            // volts: 2 * 1000 + 100; days terms all zero.
            Assert.Equal(2100f, Run(UnitType.UTYPe_TBATTERY, new float[] { 100f, 2f, 5000f, 0f, 0f, 0f, 0f }, 1000f), 3);
            // days: 0.5 * 100 + 10 = 60.
            Assert.Equal(60f, Run(UnitType.UT_BATTERY, new float[] { 0f, 1f, 5000f, 0f, 0f, 0.5f, 10f }, 100f), 3);

            var converter = UnitConvert.GetConverter(UnitType.UTYPe_TBATTERY);
            converter.Init();
            converter.PreProcess(new float[] { 0f, 1f, 100f, 0f, 0f, 0f, 0f });
            var error = UnitConversionError.UCERR_NONE;
            for (var i = 0; i < 250; i++)
            {
                var data = 200f;
                error = converter.Convert(ref data);
            }
            Assert.Equal(UnitConversionError.UCERR_BATTERY_OK, error);
        }

        [Fact]
        public void D70BatteryDaysPeakAtSlot4()
        {
            // ln(1) - 0 = 0, so days = 64.5 * exp(0).
            Assert.Equal(64.5f, Run(UnitType.UTYPE_D70_TBATTERYLI, new float[] { 0f, 1f, 5000f, 0f, 64.5f, 0f, -0.5f }, 1f), 3);
        }

        [Fact]
        public void HdBatteryHighScalesTheCount()
        {
            // (2 * 2048 / 4096 + 1) / 0.5 = 4.
            Assert.Equal(4f, Run(UnitType.UTYPE_HD_TBATTERYLI, new float[] { 0f, 1f, 2f, 0.5f }, 2048f), 3);
        }

        [Fact]
        public void HdBatteryLowWaitsForATemperature()
        {
            // calc = 1 / 2 + 0 + 1000 / 1000 = 1.5; at count 4096 the divisor is 1 - 1 / 2.
            var cal = new float[] { 0f, 1000f, 0.01f, 1f, 2f, 0f };
            UnitConversionError error;
            Assert.True(float.IsNaN(Run(UnitType.UTYPE_HD_TBATTERYPBS, cal, 4096f, out error)));

            var converter = (HDBatteryConvertLow)UnitConvert.GetConverter(UnitType.HDBatteryVoltageBP);
            converter.Init();
            converter.PreProcess(new float[] { 0f, 1000f, 0.01f, 1f, 2f, 0f });
            converter.OnUpdateTemperature(this, new TemperatureUpdateEventArgs { Temperature = 26f });
            // correction 0.01 * (36 - 26) / 2 = 0.05: (0.05 + 1.5) / 0.5 = 3.1.
            var data = 4096f;
            Assert.Equal(UnitConversionError.UCERR_NONE, converter.Convert(ref data));
            Assert.Equal(3.1f, data, 3);
        }
    }
}
