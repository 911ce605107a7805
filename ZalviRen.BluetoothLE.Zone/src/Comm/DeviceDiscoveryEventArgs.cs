/*
 * Carries a discovered device's id, label and model name as event data, and builds a display
 * string that joins whichever of label and model are non-empty onto the id with " - ".
 */
using System;
using ZalviRen.nLight.Ids;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    //
    // Event handler for gathering Fixture and AP discovery
    //  from the BLE underpinnings
    //
    public class DeviceDiscoveryEventArgs : EventArgs
    {
        public DeviceId DestinationID { get; set; }
        public string ModelName { get; set; }
        public string DeviceLabel { get; set; }

        /// <summary>
        /// Label and model default to empty strings, so constructing with only an id makes Message
        /// return the id text alone.
        /// </summary>
        public DeviceDiscoveryEventArgs(DeviceId destinationID, string deviceLabel = "", string modelName = "")
        {
            DestinationID = destinationID;
            ModelName = modelName;
            DeviceLabel = deviceLabel;
        }

        //
        // For simple UI interaction, more formal deliniation is
        //   implementer's choice
        //
        public string Message
        {
            get
            {
                // Null and empty count the same here; for example label "Hall" with no model gives
                // "<id> - Hall".
                if (String.IsNullOrEmpty(DeviceLabel) && String.IsNullOrEmpty(ModelName))
                {
                    return DestinationID.ToString();
                }
                else if (String.IsNullOrEmpty(ModelName) && !String.IsNullOrEmpty(DeviceLabel))
                {
                    return DestinationID + " - " + DeviceLabel;
                }
                else if (String.IsNullOrEmpty(DeviceLabel) && !String.IsNullOrEmpty(ModelName))
                {
                    return DestinationID + " - " + ModelName;
                }
                else
                {
                    // Reached only when both are non-empty, with the label always placed before
                    // the model.
                    return DestinationID + " - " + DeviceLabel + " - " + ModelName;
                }
            }            
        }
    }
}
