using ProtoBuf;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// What a host hands the worker instead of a SampleSheet.csv (IWorkflowParameters.SerializedWorkerData).
    /// </summary>
    [ProtoContract]
    public class WorkerData
    {
        [ProtoMember(1)]
        public SampleSheet SampleSheet;
    }
}
