/*
 * Declares Start, Stop, Pause and Resume operations; implementers supply all behavior.
 */
using CallSomaticVariants;
using System.Collections.Concurrent;

namespace CallSomaticVariants
{
    interface IQueueProcessor
    {
        void Start();
        void Stop();
        void Pause();
        void Resume();
    }
}
