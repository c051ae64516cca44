/*
 * Defines an XML-serializable tree of per-read, per-lane statistics. The tag holds reads, each
 * read holds lanes, and each lane holds LaneSummaryStat summaries plus the phasing and prephasing
 * values that were applied. With the XmlElement attributes, each array entry is written as a
 * repeated Read or Lane element with no wrapping element.
 */
using System.Xml.Serialization;

namespace Ralnedex.SecondaryAnalysis
{
   public class ExpandedLaneSummaryTag
   {

      [XmlElement("Read", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
      public ExpandedLaneSummaryRead[] Reads;
   }

   public class ExpandedLaneSummaryRead
   {

      [XmlElement("Lane", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
      public ExpandedLaneSummaryReadLane[] Lanes;
      /// <summary>
      /// Number of the read that these lane entries describe.
      /// </summary>
      public int readNumber;
   }
   public class ExpandedLaneSummaryReadLane
   {
      public LaneSummaryStat clusterCountRaw;
      public LaneSummaryStat errorPF;
      public LaneSummaryStat errorRaw;
      public LaneSummaryStat infoContentPF;
      public LaneSummaryStat infoContentRaw;
      public int laneNumber;
      public LaneSummaryStat percentClustersPF;
      public LaneSummaryStat percentUniquelyAlignedPF;
      public float phasingApplied;
      public float prephasingApplied;
      public LaneSummaryStat signalAverage1to3;
      public LaneSummaryStat signalAverage2to4;
      public LaneSummaryStat signalLoss10to20;
      public LaneSummaryStat signalLoss2to10;
   }

}
