/*
 * Holds chip-wide cluster counts, density ratio and yield for the run summary.
 */
namespace Ralnedex.SecondaryAnalysis
{
   public class ChipResultsSummaryTag
   {
      public long clusterCountPF;
      public long clusterCountRaw;
      public float densityRatio;
      public long yield;
   }
}
