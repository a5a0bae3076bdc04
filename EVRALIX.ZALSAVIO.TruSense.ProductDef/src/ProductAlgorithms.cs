using EVRALIX.Common;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    /// A class that gets compiled into the client loaders
    /// </summary>
    public static class ProductAlgorithms
    {
        /// <summary>
        /// Called to compute the signal strength of the sample packet
        /// </summary>
        /// <returns>Signal strength percent</returns>
        public static float CalculateSignalStrength(NgDtaImplantSensorData dataMsg)
        {
            //There is no primary sensor data, so return NAN
            if (dataMsg.Trx[0].TrxData == byte.MaxValue)
            {
                // A TrxData of 0xFF (byte.MaxValue) marks an absent primary reading, so no
                // strength is reported for it.
                return float.NaN;
            }

            //There is no signal strength reading, so return NAN
            var rssi = dataMsg.Trx[0].TrxRssi;
            // Zero means no RSSI reading was taken, which is different from a weak signal.
            if (rssi == 0)
            {
                return float.NaN;
            }

            //A number under 16 is clamped to 0% signal strength
            if (rssi < 16)
            {
                return 0;
            }

            //A number over 31 is 100% signal strength
            if (rssi > 31)
            {
                return 100;
            }

            // Maps 16..31 linearly onto 0..100, for example 16 gives 0, 24 gives 53.3 and 31 gives
            // 100. The 15.0f divisor keeps the division in floating point.
            return (rssi - 16)*100/15.0f;
        }

        /// <summary>
        /// Called to compute the Battery percentage of life based on ActiveOnTime, TxOnTime, RxOnTime in the given data msg
        /// <para/><para/>
        /// See "Co-Sensor Power Usage Calculator"
        /// </summary>
        public static float BatteryLifeRemaining(NgDtaImplantSensorData dataMsg, ImplantInfo implantInfo)
        {
            // Checked here even though RemainingCapacity checks it too, because the percentage
            // below divides by this object's capacity.
            if (implantInfo == null)
            {
                throw new DacssExceptionNullValue("implantInfo");
            }

            var remainingCap = RemainingCapacity(dataMsg, implantInfo);

            //Can't parse this out from the msg?? retun NaN to be safe.
            if (float.IsNaN(remainingCap))
            {
                // NaN comes up from CumulativeDischarge when any on-time holds the uint.MaxValue
                // "unknown" marker.
                return float.NaN;
            }

            //remainingCap cannot be negative
            if (remainingCap < 0)
            {
                // A discharge larger than the capacity would otherwise give a negative percentage.
                remainingCap = 0;
            }

            //remainingCap cannot exceed the total capacity of the battery
            //so use a maximum of 100%
            if (remainingCap > implantInfo.BattBurnCapacityMah)
            {
                // Capped at the full capacity so the result never exceeds 100%.
                remainingCap = implantInfo.BattBurnCapacityMah;
            }

            //Return 0 to 100%
            return remainingCap*100/implantInfo.BattBurnCapacityMah;
        }

        /// <summary>
        /// Called to calculate the battery days remaining life based on implant type
        /// <para />
        /// See "Co-Sensor Power Usage Calculator"
        /// </summary>
        public static float BatteryDaysRemaining(NgDtaImplantSensorData dataMsg, ImplantInfo implantInfo)
        {
            if (implantInfo == null)
            {
                throw new DacssExceptionNullValue("implantInfo");
            }

            var remainingCap = RemainingCapacity(dataMsg, implantInfo);

            //Can't parse this out from the msg?? retun NaN to be safe.
            if (float.IsNaN(remainingCap))
            {
                // NaN is passed on unchanged so callers can show the value as unknown.
                return float.NaN;
            }

            //remainingCap cannot be negative
            if (remainingCap < 0)
            {
                // Only the lower bound is clamped here; a remaining capacity above the configured
                // capacity still gives more days than BattBurnDays.
                remainingCap = 0;
            }

            // Divides by the daily draw, capacity over days. For example, 200 mAh over 400 days is
            // 0.5 mAh per day, so 100 mAh left gives 200 days. A BattBurnDays of zero makes the
            // divisor infinite and the result 0; a capacity of zero gives a divisor of zero.
            var remainingBatLifeDecimalPercent = remainingCap/(implantInfo.BattBurnCapacityMah/implantInfo.BattBurnDays);

            return remainingBatLifeDecimalPercent;
        }

        /// <summary>
        /// this function returns the remaining capacity in ma for the battery based on the implant type and
        /// totals of each element being on
        /// </summary>
        public static float RemainingCapacity(NgDtaImplantSensorData dataMsg, ImplantInfo implantInfo)
        {
            if (implantInfo == null)
            {
                throw new DacssExceptionNullValue("implantInfo");
            }

            // Can go negative once the discharge passes the capacity; callers do the clamping.
            return implantInfo.BattBurnCapacityMah - CumulativeDischarge(dataMsg, implantInfo);
        }

        /// <summary>
        /// This function returns the Cumulative discharge in ma for the battery
        /// based on current TxOnTime, RxOnTime, ActiveOnTime and implant type
        /// </summary>
        public static float CumulativeDischarge(NgDtaImplantSensorData dataMsg, ImplantInfo implantInfo)
        {
            if (dataMsg == null)
            {
                throw new DacssExceptionNullValue("dataMsg");
            }

            // Hands the four on-time counters from the sample message to the core overload.
            return CumulativeDischarge(dataMsg.ActiveOnTime, dataMsg.TxOnTime,
                dataMsg.RxOnTime, dataMsg.StandbyOnTime, implantInfo);
        }

        /// <summary>
        /// This function returns the Cumulative discharge in ma for the battery
        /// based on current TxOnTime, RxOnTime, ActiveOnTime and implant type
        /// </summary>
        public static float CumulativeDischarge(NgRspGetImplantBatteryMetrics ngMetrics, ImplantInfo implantInfo)
        {
            if (ngMetrics == null)
            {
                throw new DacssExceptionNullValue("ngMetrics");
            }

            // Same calculation as for a sample message, taking the counters from a battery metrics
            // response.
            return CumulativeDischarge(ngMetrics.ActiveOnTime, ngMetrics.TxOnTime,
                ngMetrics.RxOnTime, ngMetrics.StandbyOnTime, implantInfo);
        }

        /// <summary>
        /// This function returns the Cumulative discharge in ma from the battery
        /// </summary>
        public static float CumulativeDischarge(uint activeOnTime, uint txOnTime,
            uint rxOnTime, uint standbyOnTime, ImplantInfo implantInfo)
        {
            if (implantInfo == null)
            {
                throw new DacssExceptionNullValue("implantInfo");
            }

            //unknown value
            if (activeOnTime == uint.MaxValue || txOnTime == uint.MaxValue ||
                rxOnTime == uint.MaxValue || standbyOnTime == uint.MaxValue)
            {
                // uint.MaxValue in any counter marks it as unreported, so the total cannot be
                // computed.
                return float.NaN;
            }

            // HMS Battery life calculation as per the "Co-Sensor Power Usage Calculator"

            //convert to hours and divide by 3600000, to go from microA to mA
            var totalMilliAmpHoursUsed =
                (
                    implantInfo.BattBurnAPerActiveOnMultiplier*activeOnTime/implantInfo.BattBurnAActiveOnDivisor +
                    implantInfo.BattBurnBPerTxOnTimeMultiplier*txOnTime/implantInfo.BattBurnBTxOnTimeDivisor +
                    implantInfo.BattBurnCPerRxOnTimeMultiplier*rxOnTime/implantInfo.BattBurnCRxOnTimeDivisor +
                    implantInfo.BattBurnDPerStandbyOnTimeMultiplier*standbyOnTime
                )/
                3600000;

            // With the default rates, for example, 3,600,000 standby units alone give 80 * 3600000
            // / 3600000 = 80 mAh. The active, TX and RX counters are first scaled by their
            // divisors of 8, 512 and 512 before the rates are applied.
            return totalMilliAmpHoursUsed;
        }
    }
}
