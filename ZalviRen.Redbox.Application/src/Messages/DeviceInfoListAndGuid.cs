using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Messages
{
    /// <summary>
    /// A message to the front end naming the devices waited for (by cloud id) and the id of the
    /// cancellable task that waits for them, in the shape of the battery-device wake-up routes.
    /// </summary>
    public class DeviceInfoListAndGuid
    {
        public DeviceInfoListAndGuid(IEnumerable<string> cloudIds, Guid cancellationId)
        {
            CloudIds = cloudIds.ToList();
            CancellationId = cancellationId;
        }

        public List<string> CloudIds { get; }

        public Guid CancellationId { get; }
    }
}
