using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalviRen.nLight.SensorNet.KeyValueHealth
{
    sealed class HealthAttribute : Attribute
    {
        /// <summary>
        /// Holds one lookup per HealthType, a null result included. Access is under the lock
        /// because it is shared across threads.
        /// </summary>
        private static readonly Dictionary<HealthType, HealthAttribute> Cache = new Dictionary<HealthType, HealthAttribute>();

        public HealthAttribute(string description, int length)
        {
            Description = description;
            Length = length;
        }

        public string Description { get; private set; }
        public int Length { get; private set; }

        public static HealthAttribute FromType(HealthType type)
        {
            lock (Cache)
            {
                if (Cache.ContainsKey(type))
                    return Cache[type];

                // Finds the enum field by the name of the value. Each entry is read by reflection
                // only once and then served from Cache.
                var field = typeof (HealthType).GetRuntimeFields().FirstOrDefault(s => s.Name == type.ToString());
                var attribute = (HealthAttribute) field.GetCustomAttributes(typeof (HealthAttribute), false).FirstOrDefault();

                Cache.Add(type, attribute);

                return attribute;
            }
        }
    }
    /// <summary>
    /// Gives each DiagFailTypes value a readable text.
    /// </summary>
    sealed class HealthDiagFailAttribute : Attribute
    {
        public HealthDiagFailAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; private set; }
    }
    /// <summary>
    /// Each value is its own bit, so several failures can be combined in one mask.
    /// </summary>
    public enum DiagFailTypes
    {
        [HealthDiagFail("Buffer release non zero ref count")]
        BufferReleaseNonZeroRefCount = 0x0001,

        // Indicates that an buffer has failed to properly release a PB block
        [HealthDiagFail("Buffer release invalid pb count")]
        BufferReleaseInvalidPBCount = 0x0002,

        // Indicates that a buffer has failed to properly set a buffers content 
        [HealthDiagFail("Buffer set content fail")]
        BufferSetContentFail = 0x0004,

        // Indicates that the seconditimer module has failed to start
        [HealthDiagFail("Secondtimer start fail")]
        SecondtimerStartFail = 0x0008,

        // Indicates that a thread has failed to get a proper buffer
        [HealthDiagFail("Buffer get fail")]
        BufferGetFail = 0x0010,

        [HealthDiagFail("Buffer copy fail")]
        BufferCopyFail = 0x0020,

        // A queue element has bad length
        [HealthDiagFail("Queue entry bad length")]
        QueueEntryBadLength = 0x0040,

        // A queue entry points to an invalid next element
        [HealthDiagFail("Queue entry next invalid")]
        QueueEntryNextInvalid = 0x0080,

        // A queue entry has an invalid status
        [HealthDiagFail("Queue entry bad status")]
        QueueEntryBadStatus = 0x0100,

        // A queue entry has an invalid age
        [HealthDiagFail("Queue entry bad age")]
        QueueEntryBadAge = 0x0200,

        // An entry points to an invalid msgbuf.
        [HealthDiagFail("Queue entry bad msgbuf")]
        QueueEntryBadMsgbuf = 0x0400,

        // A queue entry has an invalid delay value
        [HealthDiagFail("Queue entry bad delay")]
        QueueEntryBadDelay = 0x0800,

        [HealthDiagFail("Queue ageout")]
        QueueAgeout = 0x1000,

        // Attempt to overfill the packet buffer queue.
        [HealthDiagFail("Tx queue overflow")]
        TxQueueOverflow = 0x2000,

        // A queue full conditio occurred in the incoming queue
        [HealthDiagFail("Queue full incoming")]
        QueueFullIncoming = 0x4000,

        // A queue full condition occurred in the outgoing packet queue
        [HealthDiagFail("Queue full outgoing")]
        QueueFullOutgoing = 0x8000
    }

}
