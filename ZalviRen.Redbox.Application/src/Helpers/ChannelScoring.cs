using System;
using System.Linq;
using ZalviRen.nLight.SensorNet.Packets.AirEcy;
using ZalviRen.Redbox.Application.Models.WebApiTypes;

namespace ZalviRen.Redbox.Application.Helpers
{
    public class ChannelScoring
    {
        readonly EdgeDeviceDiscoveryConstants _EDDConstants;

        public ChannelScoring(EdgeDeviceDiscoveryConstants constants)
        {
            _EDDConstants = constants;
        }

        /// <summary>
        /// The score is a weighted sum of four normalized terms: clear RSSI, adapter count,
        /// end-device count and the best round-trip RSSI among the discovered adapters.
        /// </summary>
        public int ComputeChannelScore(EdgeDeviceDiscoveryPayload deviceDiscoveryPayload, int clearRSSI)
        {
            //Find the highest/max normalized round trip rssi of the discoveryDataPayloads[x] where x is an Adapter that was
            //discovered in our search. This is a given.
            double normalizedRoundTripRSSIHighest = 0.0;
            // The best value starts at 0, so with no discovery payloads, or with only negative
            // normalized values, this term adds nothing.
            for(var i = 0; i < deviceDiscoveryPayload.DiscoveryDataPayloads.Count; i++)
            {
                var discoveryData =  deviceDiscoveryPayload.DiscoveryDataPayloads[i];
                var tempNormRSSI = NormalizedRoundTripRssi(discoveryData.RssiUpstream, discoveryData.RssiDownstream);
                if(tempNormRSSI > normalizedRoundTripRSSIHighest)
                    normalizedRoundTripRSSIHighest = tempNormRSSI;
            }

            //Compute all normalized values
            double normalizedClearRSSI = _EDDConstants.ClearRssiWeight * NormalizedClearRssi(clearRSSI);
            var normalizedAdapters = _EDDConstants.AdaptersWeight * NormalizedAdapters(deviceDiscoveryPayload.NumberOfAdapters);
            var normalizedEndDevices = _EDDConstants.EndDevicesWeight * NormalizedEndDevices(deviceDiscoveryPayload.TotalNumberOfEndDevices);
            var normalizedMaxRoundTripRSSI = _EDDConstants.RoundTripRssiWeight * normalizedRoundTripRSSIHighest;
            double channelScore = (normalizedClearRSSI + normalizedAdapters + normalizedEndDevices + normalizedMaxRoundTripRSSI);

            //*10 to make it and integer, makes getting it into json easier (Outgoing)
            return (int)(10.0 * channelScore);
        }

        /// <summary>
        /// A straight line through (RoundTripRssiX2, RoundTripRssiY2) with slope
        /// RoundTripRssiScalar(); its result is not clamped to any range.
        /// </summary>
        private double NormalizedRoundTripRssi(int toRssi, int fromRssi)
        {
            //Take the highest rssi of the two and use that in the calculation below.
            var rssiBestValue = Math.Max(toRssi, fromRssi);
            return _EDDConstants.RoundTripRssiScalar() * (rssiBestValue - _EDDConstants.RoundTripRssiX2) +
                   _EDDConstants.RoundTripRssiY2;
        }

        private double NormalizedClearRssi(int clearRssi)
        {
            // The same linear mapping as the round-trip term, using the ClearRssi constants.
            return _EDDConstants.ClearRssiScalar() * (clearRssi - _EDDConstants.ClearRssiX2) + _EDDConstants.ClearRssiY2;
        }

        private double NormalizedAdapters(int adaptersCount)
        {
            // Not capped, so more adapters than AdapterNorm give a value above 1; an AdapterNorm
            // of zero yields infinity or NaN instead of throwing.
            return ((double)adaptersCount / (double)_EDDConstants.AdapterNorm);
        }

        private double NormalizedEndDevices(int endDevicesCount)
        {
            return ((double)endDevicesCount / (double)_EDDConstants.EndDevicesNorm);
        }
    }
}
