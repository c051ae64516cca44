/*
 * Plain data holder: a gene name, transcript ID, and left and right exon strings.
 */
namespace Ralnedex.SecondaryAnalysis
{
    internal class TargetedRnaSeqData
    {
        public string GeneName;
        public string LeftExon;
        public string RightExon;
        public string TranscriptID;
    }
}
