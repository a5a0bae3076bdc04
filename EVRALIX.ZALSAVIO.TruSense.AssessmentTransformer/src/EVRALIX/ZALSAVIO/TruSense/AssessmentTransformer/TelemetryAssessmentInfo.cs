/*
 * Holds one telemetry assessment record for an implant, with per-transceiver RSSI entries in Trx.
 * Several fields default to their type's maximum (255, 65535 or UInt32.MaxValue) rather than zero,
 * so an unset value differs from a real zero. System is needed only for UInt32.
 */
using System;

namespace EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer
{
    public class TelemetryAssessmentInfo
    {
        public uint ImplantId { get; set; } = 0;
        public uint Time { get; set; } = 0;
        public byte TrxBeaconId { get; set; } = 255;
        public byte ImplantRssi { get; set; } = 0;
        /// <summary>
        /// The default array has length 3, and no element is constructed here.
        /// </summary>
        public TrxRssiInfo[] Trx { get; set; } = new TrxRssiInfo[3];
        public ushort RetryCounts { get; set; } = 65535;
        public uint TxOnTime { get; set; } = UInt32.MaxValue;
        public uint RxOnTime { get; set; } = UInt32.MaxValue;
        public uint ActiveOnTime { get; set; } = UInt32.MaxValue;
        public uint StandbyOnTime { get; set; } = UInt32.MaxValue;

        public TelemetryAssessmentInfo() { }

        public TelemetryAssessmentInfo(uint implantId, uint time, byte trxBeaconId, byte implantRssi,
            TrxRssiInfo[] trx, ushort retryCounts, uint txOnTime, uint rxOnTime, uint activeOnTime, uint standbyOnTime)
        {
            ImplantId = implantId;
            Time = time;
            TrxBeaconId = trxBeaconId;
            ImplantRssi = implantRssi;
            // Clone makes a shallow copy of the array, so later changes to the caller's array
            // don't reach Trx. A null trx throws here.
            Trx = (TrxRssiInfo[])trx.Clone();
            RetryCounts = retryCounts;
            TxOnTime = txOnTime;
            RxOnTime = rxOnTime;
            ActiveOnTime = activeOnTime;
            StandbyOnTime = standbyOnTime;
        }
    }

}
