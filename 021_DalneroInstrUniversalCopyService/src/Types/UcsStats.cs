/*
 * Service-wide statistics: a buffer pool snapshot and separate QueueStats for the incubation,
 * priority and buffered queues.
 */
using System.Runtime.Serialization;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public class UcsStats
    {
        [DataMember]
        public BufferPoolStats BufferPoolStats { get; set; }
        [DataMember]
        public QueueStats IncubationQueueStats { get; set; }
        [DataMember]
        public QueueStats PriorityQueueStats { get; set; }
        [DataMember]
        public QueueStats BufferedQueueStats { get; set; }
    }
}
