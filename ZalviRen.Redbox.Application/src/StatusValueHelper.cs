/*
 * Reads values from a device status collection: binary input states keyed by pole number, and the
 * input voltage with an electricity-present value.
 */
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.SensorNet.Status;

namespace ZalviRen.Redbox.Application
{
    public class StatusValueHelper
    {
        public static Dictionary<int, bool> GetInputStateByPole(StatusValueCollection statusValues)
        {
            // Only BinaryInput entries are kept and a value above zero counts as on; two entries
            // with the same pole number make ToDictionary throw.
            var inputStates = statusValues
                .Where(i => i.Identifier == StatusIdentifier.BinaryInput)
                .ToDictionary(i => i.PoleNumber, i => i.GetValueInt32() > 0);

            return inputStates;
        }

        public static (int IsElectricityPresent, float Voltage) GetPcdVoltages(StatusValueCollection statusValues)
        {
            var voltage = statusValues.FirstOrDefault(sv => sv.Identifier == StatusIdentifier.InputVoltage && sv.Type == StatusType.Float);
            // A missing float entry yields 0 instead of an error, here and for CustomStatus1.
            float vf = voltage == null ? 0 : voltage.GetValueFloat();

            var isElectricityPresent = statusValues.FirstOrDefault(sv => sv.Identifier == StatusIdentifier.CustomStatus1 && sv.Type == StatusType.Float);

            return (isElectricityPresent == null ? 0 : isElectricityPresent.GetValueInt32(), vf);
        }
    }
}
