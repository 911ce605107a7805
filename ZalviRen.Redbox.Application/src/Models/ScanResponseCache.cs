/*
 * Keeps the latest scan result for each device, keyed by its Id, along with a queue of
 * time-stamped RSSI samples used for averaging. Each Cache call overwrites the stored device,
 * queues its reading, and then prunes. Pruning drops samples older than 8 seconds. A device whose
 * Age exceeds 2 minutes is first marked with SUPER_LOW_SIGNAL_STRENGTH and is removed by a later
 * prune if it is still marked. Enumerating the cache yields the stored devices.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Redbox.Application.Interfaces;

namespace ZalviRen.Redbox.Application.Models
{
    /// <summary>
    /// Cache bluetooth devices and remove them using a given threshold.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ScanResponseCache<T> : IEnumerable<T> where T : IBleDevice
    {
        // Cache for RSSI history.
        private class RedboxDeviceCache
        {
            public T Device { get; set; }

            /// <summary>
            /// The queue should be pruned as well And contain a timestamp of the response.
            /// </summary>
            public ConcurrentQueue<Tuple<DateTime, int>> RssiHistory { get; set; } =
                new ConcurrentQueue<Tuple<DateTime, int>>();
        }

        /// <summary>
        /// Marks a device with no usable signal: AverageRssi returns it when no average is
        /// available, and PruneCache uses it to flag stale devices.
        /// </summary>
        public static readonly int SUPER_LOW_SIGNAL_STRENGTH = -110;

        private ConcurrentDictionary<Guid, RedboxDeviceCache> _scanResponses =
            new ConcurrentDictionary<Guid, RedboxDeviceCache>();

        public void Cache(IEnumerable<T> devices)
        {
            var utcNow = DateTime.UtcNow;
            foreach (var device in devices)
            {
                if (!_scanResponses.ContainsKey(device.Id))
                {
                    _scanResponses[device.Id] = new RedboxDeviceCache();
                }

                _scanResponses[device.Id].Device = device;
                // Only negative readings are queued, so a zero or positive RSSI never enters the
                // average.
                if (device.Rssi < 0)
                {
                    _scanResponses[device.Id].RssiHistory.Enqueue(new Tuple<DateTime, int>(utcNow, device.Rssi));
                }
            }

            if (_scanResponses.Count > 0)
            {
                PruneCache();
            }
        }

        public void PruneCache()
        {
            var utcNow = DateTime.UtcNow;

            // prune rssi history.
            foreach (var deviceCache in _scanResponses)
            {
                deviceCache.Value.RssiHistory.TryPeek(out var sample);
                // Samples are queued in call order, so the oldest sample is at the head. For
                // example, at t=20s with samples from 10s and 15s, the 10s sample is 10 seconds
                // old and is dropped; the 15s sample is 5 seconds old, so the loop stops there.
                while (sample != null && ((utcNow - sample.Item1).TotalSeconds > 8))
                {
                    deviceCache.Value.RssiHistory.TryDequeue(out _);
                    deviceCache.Value.RssiHistory.TryPeek(out sample);
                }
            }

            // Get the max age to track an older device.
            var fromSeconds = TimeSpan.FromMinutes(2).TotalSeconds;

            //Find the indexes in which to remove
            var toRemove = new HashSet<Guid>();
            foreach (var deviceCache in _scanResponses)
            {
                var device = deviceCache.Value.Device;

                // Reset Rssi value, and remove if already reset, since anything 2 minutes old should be culled.
                if (device.Age.TotalSeconds > fromSeconds)
                {
                    // Removal takes two prunes: the first marks the device with the sentinel, and
                    // the next removes it if its Age is still past the limit and its Rssi is
                    // unchanged.
                    if (device.Rssi == SUPER_LOW_SIGNAL_STRENGTH)
                        toRemove.Add(deviceCache.Key);
                    else
                        device.Rssi = SUPER_LOW_SIGNAL_STRENGTH;
                }
            }

            // Keys are removed only after the scan is finished, and are collected in a set
            // beforehand.
            foreach(var r in toRemove)
                _scanResponses.TryRemove(r, out var v);

        }

        public int AverageRssi(Guid deviceId)
        {
            var averageRssi = 0;
            if (_scanResponses.ContainsKey(deviceId))
            {
                if (_scanResponses[deviceId].RssiHistory.Count > 0)
                {
                    averageRssi = (int) Math.Round(_scanResponses[deviceId].RssiHistory.Select(t => t.Item2).Average());
                }
            }

            // An average that rounds to 0 is also replaced by the sentinel. For example, samples
            // of -60 and -71 average -65.5, which Math.Round turns into -66.
            return averageRssi != 0 ? averageRssi : SUPER_LOW_SIGNAL_STRENGTH;
        }

        #region IEnumerable<T>, IEnumerable

        public IEnumerator<T> GetEnumerator()
        {
            return _scanResponses.Values.Select( t => t.Device).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _scanResponses.Values.Select( t => t.Device).GetEnumerator();
        }

        #endregion

    }
}
