/*
 * Lists the known device type codes and the short label shown for each. DesignatedString has an
 * entry for every DeviceCode member, so indexing it with any enum value succeeds.
 */
using System.Collections.Generic;

namespace ZalviRen.WRC.Core.Devices
{
    public static class DeviceCodes
    {
        /// <summary>
        /// Every label is at most ten characters long.
        /// </summary>
        public static readonly Dictionary<DeviceCode, string> DesignatedString = new Dictionary<DeviceCode, string>
        {
            {DeviceCode.Unknown, "???"},
            {DeviceCode.WSXDA_JOT, "WSX"},
            {DeviceCode.WSXDA_JOT_SA, "WSX SA"},
            {DeviceCode.WSXDA_JOT_VA, "WSX VA"},
            {DeviceCode.WSXDA_JOT_ASL, "WSX ASL"},
            {DeviceCode.WSXDA_JOT_PDT, "WSX PDT"},
            {DeviceCode.WSXDA_JOT_PDT_SA, "WSX PDT SA"},
            {DeviceCode.WSXDA_JOT_PDT_VA, "WSX PDT VA"},
            {DeviceCode.WSXDA_JOT_PDT_ASL, "WSX PDTASL"},
            {DeviceCode.BTRM_JOT, "BTRM"},
            {DeviceCode.SPODMRDA_JOT, "SPODMRDA"},
            {DeviceCode.VERTEX_NOC, "VERTEX NOC"},
            {DeviceCode.VERTEX_OCC, "VERTEX OCC"},
            {DeviceCode.VERTEX_ADC, "VERTEX ADC"},
            {DeviceCode.VERTEX_HL, "VERTEX HL"},
            {DeviceCode.VERTEX_ANL, "VERTEX ANL"}
        };

        /// <summary>
        /// Codes are grouped by their high byte: 0xF0 for the WSX variants, and 0xF1, 0xF2 and 0xF3
        /// for the others. A new member needs a matching DesignatedString entry, or indexing the
        /// dictionary with it throws KeyNotFoundException.
        /// </summary>
        public enum DeviceCode
        {
            Unknown = 0,
            WSXDA_JOT = 0xF001,
            WSXDA_JOT_SA = 0xF002,
            WSXDA_JOT_VA = 0xF003,
            WSXDA_JOT_ASL = 0xF004,
            WSXDA_JOT_PDT = 0xF005,
            WSXDA_JOT_PDT_SA = 0xF006,
            WSXDA_JOT_PDT_VA = 0xF007,
            WSXDA_JOT_PDT_ASL = 0xF008,
            BTRM_JOT = 0xF101,
            SPODMRDA_JOT = 0xF201,
            VERTEX_NOC = 0xF301,
            VERTEX_OCC = 0xF302,
            VERTEX_ADC = 0xF303,
            VERTEX_HL = 0xF304,
            VERTEX_ANL = 0xF305
        }
    }
}
