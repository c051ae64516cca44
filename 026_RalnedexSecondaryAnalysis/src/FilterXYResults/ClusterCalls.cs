/*
 * Lists the cluster call outcomes. A, C, G and T take the values 0 to 3, and NumClusterCalls, with
 * value 7, counts the members before it.
 */
namespace Ralnedex.SecondaryAnalysis.FilterXYResults
{
    public enum ClusterCalls
    {
        SampleA = 0,
        SampleC,
        SampleG,
        SampleT,
        NoCall,
        _FrequentAlleles,
        Identical,
        NumClusterCalls
    };
}
