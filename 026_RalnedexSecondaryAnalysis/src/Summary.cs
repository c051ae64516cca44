/*
 * Root object of the run summary XML, gathering chip, lane-parameter, lane-result, expanded-lane,
 * tile-error, tile-result and pair-summary sections as public fields that XmlSerializer writes as
 * nested elements. Save writes the whole tree to a file through one serializer that is created
 * once and then reused. Deserialize reads a file back and returns null on any failure. The nested
 * classes define the lane-parameter and tile-error sections, whose field initializers supply the
 * values written when nothing else is set.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using RalnedexCommon = Ralnedex.Common;

namespace Ralnedex.SecondaryAnalysis
{
   public class Summary
   {
      private static readonly object SerializerLock = new object();
      // https://stackoverflow.com/questions/3496961/xmlserializer-throws-expecting-element-type-when-namespace-is-specified
      /// <summary>
      /// Serializer variable we cache for improved performance
      /// </summary>
      private static XmlSerializer _overallSummarySerializer;

      /// <summary>
      /// Get the cached serializer, and create one if we have none available
      /// </summary>
      /// <returns>Xml serializer</returns>
      private static XmlSerializer GetSerializer()
      {
         // The lock ensures that only one serializer is ever built and stored, even when several
         // threads save at once.
         lock (SerializerLock)
         {
            return _overallSummarySerializer ?? (_overallSummarySerializer = new XmlSerializer(typeof(Summary)));
         }
      }

      public ChipResultsSummaryTag ChipResultsSummary;

      /// <summary>
      /// Writes this summary as XML to filePath, replacing any existing file; the writer is
      /// disposed even if serialization throws.
      /// </summary>
      public void Save(string filePath)
      {
         XmlSerializer serializer = GetSerializer();
         using (TextWriter textWriter = new StreamWriter(filePath))
         {
            serializer.Serialize(textWriter, this);
         }
      }

      /// <summary>
      /// Builds a new serializer for each call rather than using the cached one. Any error, such as
      /// a missing file or malformed XML, is swallowed and returns null, so callers must check for
      /// null. The stream is closed in every case.
      /// </summary>
      public static Summary Deserialize(string inputFile)
      {
         FileStream fs = null;
         try
         {
            XmlSerializer deserializer = new XmlSerializer(typeof(Summary));
            fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read);
            return deserializer.Deserialize(fs) as Summary;
         }
         catch
         {
            return null;
         }
         finally
         {
            if (fs != null)
               fs.Close();
         }
      }

      public ChipSummaryTag ChipSummary;
      public string Date;
      public ExpandedLaneSummaryTag ExpandedLaneSummary;

      /// <summary>
      /// Per-lane run parameters. The initialized fields keep their defaults in the XML unless a
      /// caller overwrites them.
      /// </summary>
      public class LaneParameterSummaryLane
      {
         public int alignedFlag;
         public float chastityThreshold = 0.6f;
         public string eland;
         public string length = "unknown";
         public string lengthsList = "unknown";
         public int laneNumber;
         public int originalReadLength;
         public string purity = "'((FAILED_CHASTITY<=1.0))'";
         public string sample = "unknown";
         public string template;
         public int tileCountRaw;
         public string type = "Isis";
      }

      public class LaneParameterSummaryTag
      {
         [XmlElement("Lane", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
         public LaneParameterSummaryLane[] Lanes;
      }


      public LaneParameterSummaryTag LaneParameterSummary;
      public LaneResultsSummaryTag LaneResultsSummary;

      public class TileErrorsByLaneLane
      {
         public string Coverage;
         public string Monotemplate;

         [XmlElement("Read", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
         public TileErrorsByLaneRead[] Reads;
      }

      public class TileErrorsByLaneRead
      {
         public int readNumber;

         /// <summary>
         /// Starts as an empty list so tiles can be added without first creating it.
         /// </summary>
         [XmlElement("Tile", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
         public List<TileErrorsByLaneTile> Tiles = new List<TileErrorsByLaneTile>();
      }

      public class TileErrorsByLaneTag
      {
         [XmlElement("Lane", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
         public TileErrorsByLaneLane[] Lanes;
      }

      /// <summary>
      /// Per-tile error and alignment figures. Its length field defaults to "unknown" when not set.
      /// </summary>
      public class TileErrorsByLaneTile
      {
         public float averageAlignScorePF;
         public float averageAlignScoreRaw;
         public int clusterCountPF;
         public int clusterCountRaw;
         public float errorPF;

         public float errorRaw;
         public int infoContentPF;
         public int infoContentRaw;
         public int lane;
         public string length = "unknown";
         public float percentUniquelyAlignedPF;
         public float percentUniquelyAlignedRaw;
         public string template;
         public int tileNumber;
         public string type;
      }

      public PairSummaryFileTag PairSummary;
      public TileErrorsByLaneTag TileErrorsByLane;
      public TileResultsByLaneTag TileResultsByLane;
   }
}
