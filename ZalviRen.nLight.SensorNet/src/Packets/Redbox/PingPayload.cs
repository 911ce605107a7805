namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ZalviRen.nLight.Ids;
    using ZalviRen.Utils.Bits;

    /// <summary>
    /// Either a 4-byte frame (2-byte target address, then RSSI to, then RSSI from) or a shorter
    /// frame with RSSI from at byte 0 and RSSI to at byte 1.
    /// </summary>
    public class PingPayload : ImmutableBinaryChunk
    {
        public PingPayload(byte[] payloadBytes)
            : base(payloadBytes, true)
        {
        }

        public PingPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true)
        {
        }

        public PingPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count, false)
        {
        }

        protected PingPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public NetworkAddress TargetNetworkAddress
        {
            get
            {
                if (this.Length == 4)
                {
                    return new NetworkAddress(BitHelper.BytesToHex(GetBytes(0, 2)));
                }

                // Frames that are not 4 bytes long carry no address, so the default address is
                // returned.
                return ZalviRen.nLight.Ids.NetworkAddress.Default;
            }
        }

        public int RssiTo
        {
            get
            {
                if (this.Length == 4)
                {
                    return (sbyte)this[2];
                }

                return (sbyte)this[1];
            }
        }

        public int RssiFrom
        {
            get
            {
                if (this.Length == 4)
                {
                    return (sbyte)this[3];
                }

                return (sbyte)this[0];
            }
        }

        /// <summary>
        /// Returns the weaker of the two directions, e.g. -70 and -85 give -85.
        /// </summary>
        public int WorstPing
        {
            get
            {
                if (RssiFrom < RssiTo)
                {
                    return RssiFrom;
                }

                return RssiTo;
            }
        }

        /// <summary>
        /// The entry at index n gives the passes needed and the RSSI floor after n pings; index 0
        /// is never used.
        /// </summary>
        private static readonly List<Tuple<int, int>> PingRequirements = new List<Tuple<int, int>>
        {
            Tuple.Create<int, int> (0, 0),
            Tuple.Create<int, int> (1, -60),
            Tuple.Create<int, int> (2, -70),
            Tuple.Create<int, int> (3, -80),
            Tuple.Create<int, int> (3, -82),
            Tuple.Create<int, int> (4, -85),
            Tuple.Create<int, int> (4, -87),
            Tuple.Create<int, int> (5, -88),
            Tuple.Create<int, int> (6, -89),
        };

        internal const int AllowedFailures = 1;

        /// <summary>
        /// Takes the list of pings and decides whether more pings are required, or the link is good, or the link is bad.
        /// </summary>
        /// <param name="rssiList">The list of PingPayload objects that we received.</param>
        /// <param name="failedCount">Number of times we didn't get any response.</param>
        /// <param name="linkIsGood">Did we get enough RSSI replies to think the link is good?</param>
        /// <param name="allowedFailures">The number of pings that are allowed to go unanswered before no more
        ///                                pings are requested.</param>
        /// <param name="pingRequirements">Optional requirements that overrides the generic Ping requirements.</param>
        /// <returns>True if more RSSI pings are required.</returns>
        public static bool RequiresMorePing(List<PingPayload> rssiList, int failedCount, out bool linkIsGood, int allowedFailures = AllowedFailures, List<Tuple<int, int>> pingRequirements = null)
        {
            linkIsGood = false;
            pingRequirements = pingRequirements ?? PingRequirements;

            if (pingRequirements.Count < 1)
            {
                return false;
            }

            // With the default table this allows 8 pings in total.
            int maxAttempts = pingRequirements.Count - 1;
            bool requiresMorePing = false;

            // Total number of pings sent, answered or not
            int totalPingCount = rssiList.Count + failedCount;

            // Once failures exceed the limit or the ping count goes past the maximum, linkIsGood
            // stays false and no more pings are asked for.
            if (failedCount <= allowedFailures && totalPingCount <= maxAttempts && totalPingCount > 0 && rssiList != null)
            {
                // Grab the number of passes and the RSSI criteria that must be met
                var passes = pingRequirements[totalPingCount].Item1;
                var rssiTheshold = pingRequirements[totalPingCount].Item2;

                // Get the number of responses that have gone above the threshold
                var numberOfPasses = rssiList.Count(o => o.WorstPing >= rssiTheshold);

                // Evaluate the RSSI responses
                linkIsGood = (numberOfPasses >= passes);
                // A good link stops the pinging, and at maxAttempts the test ends with whatever
                // verdict was reached.
                requiresMorePing = !linkIsGood && (totalPingCount < maxAttempts);
            }

            return requiresMorePing;
        }
    }

    /// <summary>
    /// Holds the verdict, the failure count and the worst RSSI of each reply, sorted from weakest
    /// to strongest.
    /// </summary>
    public class PingResults
    {
        public bool PingTestPassed { get; private set; }
        public int FailureCount { get; private set; }
        public List<int> RssiDataList { get; private set; }

        public PingResults(List<PingPayload> rssiList, int failedCount, bool linkIsGood)
        {
            PingTestPassed = linkIsGood;
            FailureCount = failedCount;
            RssiDataList = rssiList
                .Select(r => r.WorstPing)
                .OrderBy(r => r)
                .ToList();
        }
    }
}
