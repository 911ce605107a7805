/*
 * Holds a completion percentage and status for a WRC task, plus per-process sets of completed IDs
 * from which progress is worked out. Only completion and status are serialized to JSON. Completion
 * is set by the caller and is not derived from Progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application.Behaviors.WRC;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Threading;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Addresses;
using ZalviRen.WRC.Core.Nodes;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    public class WrcProgress
    {
        [Newtonsoft.Json.JsonIgnore]
        public int ItemCount { get; set; } = 0;

        [Newtonsoft.Json.JsonIgnore]
        public readonly Dictionary<string, HashSet<string>> CompletedIdsByProcess = new Dictionary<string, HashSet<string>>();

        [Newtonsoft.Json.JsonIgnore]
        public int Progress
        {
            get
            {
                // With no items progress is 0. Completed IDs are summed over all processes, so an
                // ID in two processes counts twice; a total above ItemCount is logged and capped
                // at 100, otherwise 5 of 8 gives 500 / 8 = 62.
                if (ItemCount == 0) return 0;
                var c = CompletedIdsByProcess.Values.ToList().Sum(l => l.Count);
                if (c > ItemCount)
                {
                    Log.Error($"Completed count ({c}) greater than item count ({ItemCount})");
                    return 100;
                }
                return (c * 100 / ItemCount);
            }
        }

        public WrcProgress(int completion, WrcTaskStatus status, int itemCount)
        {
            Completion = completion;
            // Status is kept as the enum's integer value.
            Status = (int)status;
            ItemCount = itemCount;
        }

        [Newtonsoft.Json.JsonProperty("completion")]
        public int Completion { get; set; }

        [Newtonsoft.Json.JsonProperty("status")]
        public int Status { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        private static readonly ILog Log = LogProvider.For<WrcProgress>();
    }
}
