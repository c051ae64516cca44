/*
 * Defines XML and data-contract types for per-tile results, nested as lanes, then reads, then
 * tiles, plus the name of a pair-summary file. CullEmptyLanes drops lanes with no tiles, and tiles
 * sort numerically by tile number.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Ralnedex.SecondaryAnalysis
{
    [DataContract]
    public class TileResultsByLaneTag
    {
        [XmlElement("Lane", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [DataMember]
        public List<TileResultsByLaneLaneTag> Lanes;

       /// <summary>
       /// Removes the lanes whose entry in tilesPerLane is zero, with offset adjusting for earlier
       /// removals. For example, [4, 0, 0, 6] removes index 1 twice and keeps the first and fourth
       /// lanes. Lanes must follow the order of tilesPerLane.
       /// </summary>
       public void CullEmptyLanes(int[] tilesPerLane)
       {
          int offset = 0;
          for (int i = 0; i < tilesPerLane.Length; i++)
          {
             if (tilesPerLane[i] == 0)
             {
                Lanes.RemoveAt(i - offset);
                offset++;
             }
          }
         
       }
   }

    [DataContract]
    public class TileResultsByLaneLaneTag
    {
       [DataMember]
        [XmlElement("Read", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public TileResultsByLaneRead[] Reads;

        /// <summary>
        /// Has no DataMember attribute, so data-contract serialization leaves it out, while
        /// XmlSerializer still writes it as a public field.
        /// </summary>
        public int laneNumber;
    }

    public class PairSummaryFileTag
    {
        // for paired reads the name of the PairSummary text file
        public string fileName;
    }

    //--- defines the summary for a given read for a given lane of the tile
    [DataContract]
    public class TileResultsByLaneRead
    {
        [XmlElement("Tile", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [DataMember]
        public List<TileResultsByLaneTile> Tiles;

        [DataMember]
        public int readNumber; // 1, 2, 3
    }

    //--- defines the summary for each tile within a read
    public class TileResultsByLaneTile : IComparable
    {
        [XmlElement("oneSig", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public float FirstCycleSignal;

        public float averageAlignScorePF;
        public float averageAlignScoreRaw;
        public long clusterCountPF;
        public long clusterCountRaw;

        public float errorPF;
        public float percentClustersPF;
        public float percentUniquelyAlignedPF;
        public float signal20AsPctOf1;

        public string tileNumber;

        #region IComparable Members

        /// <summary>
        /// Parses both tile numbers as integers, so "10" sorts after "9" rather than before it. A
        /// non-numeric tile number makes int.Parse throw, and comparing with any other type throws
        /// on the cast.
        /// </summary>
        public int CompareTo(object obj)
        {
            int tileA = int.Parse(tileNumber);
            TileResultsByLaneTile resultTileB = (TileResultsByLaneTile)obj;
            int tileB = int.Parse(resultTileB.tileNumber);


            if (tileA < tileB)
                return -1;

            if (tileA > tileB)
                return 1;
            return 0;
        }

        #endregion
    }
}
