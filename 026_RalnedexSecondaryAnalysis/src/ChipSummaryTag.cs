/*
 * Holds the chip ID, machine and run folder for the run summary.
 */
namespace Ralnedex.SecondaryAnalysis
{
   public class ChipSummaryTag
   {
      public string ChipID;
      public string Machine;
      public string RunFolder;

   }
}
