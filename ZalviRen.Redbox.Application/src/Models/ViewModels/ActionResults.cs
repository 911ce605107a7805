/*
 * Keeps per-device outcomes as two sets of keys, measured against the expected device count.
 */
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models.ViewModels
{
    public class ActionResults
    {
        public readonly int DeviceCount;
        /// <summary>
        /// Adds the two set sizes, so a key held in both sets counts twice.
        /// </summary>
        public int CompletedCount => FailedKeys.Count + SucceededKeys.Count;
        public HashSet<string> FailedKeys = new HashSet<string>();
        public HashSet<string> SucceededKeys = new HashSet<string>();

        public ActionResults(int deviceCount)
        {
            DeviceCount = deviceCount;
        }
    }
}
