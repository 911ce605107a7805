/*
 * Gives each device in a list of at most 128 a distinct code drawn at random from the VlcId
 * codebook. It returns the device-to-code map, pairing devices and codes by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.Ids;


namespace ZalviRen.nLight.SensorNet.Packets.IndoorPositioning
{
    public class VlcHelper
    {
        public static Dictionary<DeviceId, VlcId> AssignVlcId(IEnumerable<DeviceId> deviceIds)
        {
            if (deviceIds.Count() > 128)
            {
                throw new ArgumentOutOfRangeException("deviceIds", deviceIds,
                                                      "Cannot process more than 128 device ids.");
            }

            var result = new Dictionary<DeviceId, VlcId>();

            var idPermutations = new HashSet<VlcId>();

            var positions = new Random();
            int codeBookLength = VlcId.Codebook.Length;

            int resultSize = Math.Min(deviceIds.Count(), codeBookLength);
            // The HashSet discards repeated draws, so the loop runs until resultSize distinct
            // codes exist. When there are more devices than codebook entries, only the first
            // codebook-length devices receive a code.
            while (idPermutations.Count != resultSize)
            {
                idPermutations.Add(VlcId.Codebook[positions.Next(codeBookLength)]);
            }

            for (int i = 0; i < idPermutations.Count; i++)
            {
                result.Add(deviceIds.ElementAt(i), idPermutations.ElementAt(i).ToAscii());
            }

            return result;
        }
    }
}
