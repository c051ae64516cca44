using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ProtoBuf;

namespace SequencingFiles
{
    /// <summary>
    /// A run folder's RunInfo.xml: the run's id, number, flowcell and instrument, its reads in
    /// cycle order and the flowcell layout (lanes and tiles). Elements the classes do not name are
    /// skipped when reading. Member numbers are the protobuf wire contract.
    /// </summary>
    [ProtoContract]
    [XmlRoot("RunInfo")]
    public class RunInfo
    {
        [ProtoMember(1)]
        public RunInfoRun Run;

        [ProtoContract]
        public class RunInfoRun
        {
            [ProtoMember(1)]
            [XmlAttribute("Id")]
            public string RunId;
            [ProtoMember(2)]
            [XmlAttribute]
            public string Number;
            [ProtoMember(3)]
            public string Flowcell;
            [ProtoMember(4)]
            public string Instrument;
            [ProtoMember(5)]
            [XmlArray("Reads")]
            [XmlArrayItem("Read")]
            public List<RunInfoRead> Reads = new List<RunInfoRead>();
            [ProtoMember(6)]
            public RunInfoFlowcellLayout FlowcellLayout;
        }

        /// <summary>
        /// One read. StartFromCycle and EndWithCycle come from the sample sheet, not the file;
        /// EndWithCycle 0 means the read's last cycle.
        /// </summary>
        [ProtoContract]
        public class RunInfoRead
        {
            [ProtoMember(1)]
            [XmlAttribute]
            public int Number;
            [ProtoMember(2)]
            [XmlAttribute]
            public int NumCycles;
            /// <summary>"Y" for an index read, else "N".</summary>
            [ProtoMember(3)]
            [XmlAttribute("IsIndexedRead")]
            public string IsIndex = "N";
            [ProtoMember(4)]
            [XmlIgnore]
            public int StartFromCycle = 1;
            [ProtoMember(5)]
            [XmlIgnore]
            public int EndWithCycle;

            public bool IsIndexedRead()
            {
                return IsIndex == "Y";
            }

            /// <summary>Cycles from StartFromCycle to EndWithCycle, inclusive.</summary>
            public int UsedCycleCount
            {
                get
                {
                    int end = EndWithCycle > 0 && EndWithCycle < NumCycles ? EndWithCycle : NumCycles;
                    return System.Math.Max(0, end - StartFromCycle + 1);
                }
            }
        }

        [ProtoContract]
        public class RunInfoFlowcellLayout
        {
            [ProtoMember(1)]
            [XmlAttribute]
            public int LaneCount;
            [ProtoMember(2)]
            [XmlAttribute]
            public int SurfaceCount;
            [ProtoMember(3)]
            [XmlAttribute]
            public int SwathCount;
            [ProtoMember(4)]
            [XmlAttribute]
            public int TileCount;
        }

        public static RunInfo Load(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return (RunInfo)new XmlSerializer(typeof(RunInfo)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Stands in when the workflow runs without RunInfo.xml: one lane and no reads.
        /// </summary>
        public static RunInfo GetDummyRunInfo()
        {
            return new RunInfo
            {
                Run = new RunInfoRun
                {
                    RunId = "Dummy",
                    Number = "1",
                    Flowcell = "Dummy",
                    Instrument = "Dummy",
                    FlowcellLayout = new RunInfoFlowcellLayout { LaneCount = 1 }
                }
            };
        }
    }
}
