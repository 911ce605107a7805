using System.Collections.Generic;
using ZalviRen.Foundation;
using Conditions;

namespace ZalviRen.Redbox.Application.Models.ViewModels
{
    /// <summary>
    /// This handles reporting a discovered device and its error state untilit was determined to be unreachable
    /// or attached to a new group
    /// </summary>
    public class DeviceDiscoveryInfo
    {
        /// <summary>
        /// ID on our record to help track down the device if it failed
        /// </summary>
        public string DeviceId { get; private set; }

        /// <summary>
        /// Whether or not the attempt to join a group was successful
        /// </summary>
        public bool Succeeded
        {
            // Success means no error flag is set; any flag at all counts as failure.
            get { return Flags == ErrorReasons.None; }
        }

        /// <summary>
        /// Whyt the failure to join a group happened.
        /// <remarks>Ignored if succeeded is true</remarks>
        /// </summary>
        public ErrorReasons Flags { get; set; } 

        /// <summary>
        /// Things we care about, helps with troubleshooting unexpected results or a special key to unlock why this device failed
        /// </summary>
        public List<KeyValuePair<string, string>> Info { get; set; }

        /// <summary>
        /// The id is the device's cloud id; no flags and an empty info list mean it starts as
        /// succeeded.
        /// </summary>
        public DeviceDiscoveryInfo(string cloudId)
        {
            DeviceId = cloudId;
            Flags = ErrorReasons.None;
            Info = new List<KeyValuePair<string, string>>();
        }

    }
}
