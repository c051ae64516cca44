/*
 * Defines XML-serializable per-read, per-lane result summaries, where each read holds a list of
 * lane statistics. CullEmptyLanes removes, from every read, the lanes that had no tiles.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ralnedex.SecondaryAnalysis
{
   public class LaneResultsSummaryTag
   {
      [XmlElement("Read", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
      public List<LaneResultsSummaryRead> Reads;

      /// <summary>
      /// tilesPerLane is indexed in the same lane order as each read's Lanes list. Each removal
      /// shifts later lanes down one place, which offset tracks. For example, [4, 0, 0, 6] removes
      /// index 1 twice, leaving the first and fourth lanes. Reads must be non-null, and each Lanes
      /// list must cover every zero entry.
      /// </summary>
      public void CullEmptyLanes(int[] tilesPerLane)
      {
         foreach (LaneResultsSummaryRead read in Reads)
         {
            int offset = 0;
            for (int i = 0; i < tilesPerLane.Length; i++)
            {
               if (tilesPerLane[i] == 0)
               {
                  read.Lanes.RemoveAt(i - offset);
                  offset++;
               }
            }

         }
      }
   }

   public class LaneResultsSummaryRead
   {
      [XmlElement("Lane", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
      public List<LaneResultsSummaryLane> Lanes;
      public int readNumber;
   }

   public class LaneResultsSummaryLane
   {
      [XmlElement("oneSig", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
      public LaneSummaryStat FirstCycleSignal;
      public LaneSummaryStat averageAlignScorePF;
      public LaneSummaryStat clusterCountPF;
      public LaneSummaryStat clusterCountRaw;
      public LaneSummaryStat errorPF;
      public int laneNumber;
      public long laneYield;
      public LaneSummaryStat percentClustersPF;
      public LaneSummaryStat percentUniquelyAlignedPF;
      public LaneSummaryStat signal20AsPctOf1;
   }
}
