/*
 * Describes a sequencing run in two tiers plus two helper contracts. RunCompact holds the summary:
 * name, module, states, cycle counts, users, locking, import and pin flags, a RunMetrics block and
 * the last AnalysisCompact. Run inherits all of that and adds the analyses list, consumable
 * barcodes with part and lot numbers and expiration dates, QC state, folder details, tile counts
 * and a list of InterOpMetric name and value pairs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class RunCompact : BaseModel
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExperimentName { get; set; }

        [DataMember]
        public ModuleCompact Module { get; set; }
        
        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string StateDescription { get; set; }

        /// <summary>
        /// Cycle counts are plain ints, so a read or index missing from the payload deserializes as
        /// zero.
        /// </summary>
        [DataMember]
        public int Read1Cycles { get; set; }

        [DataMember]
        public int Read2Cycles { get; set; }

        [DataMember]
        public int Index1Cycles { get; set; }

        [DataMember]
        public int Index2Cycles { get; set; }
        
        [DataMember]
        public UserCompact SequencedByUser { get; set; }

        [DataMember]
        public UserCompact CreatedByUser { get; set; }

        [DataMember]
        public string OutputLocation { get; set; }

        [DataMember]
        public string AggregateState { get; set; }

        [DataMember]
        public RunMetrics Metrics { get; set; }

        /// <summary>
        /// Holds only the compact analysis form, so the last analysis arrives without its
        /// parameters or libraries; Run.Analyses also lists compact forms.
        /// </summary>
        [DataMember]
        public AnalysisCompact LastAnalysis { get; set; }

        [DataMember]
        public string ChemistryType { get; set; }

        /// <summary>
        /// Nullable short, so a missing chemistry version is null rather than zero.
        /// </summary>
        [DataMember]
        public short? ChemistryVersion { get; set; }

        [DataMember]
        public bool IsLocked { get; set; }

        [DataMember]
        public UserCompact LockedByUser { get; set; }

        [DataMember]
        public bool HasRead1CustomPrimer { get; set; }

        [DataMember]
        public bool HasRead2CustomPrimer { get; set; }

        [DataMember]
        public bool HasIndex1CustomPrimer { get; set; }

        [DataMember]
        public bool HasIndex2CustomPrimer { get; set; }

        /// <summary>
        /// Travels alongside IsLocked and LockedByUser as an independent member; nothing in this
        /// class keeps the three consistent.
        /// </summary>
        [DataMember]
        public string LockRunToken { get; set; }

        [DataMember]
        public bool IsImported { get; set; }

        [DataMember]
        public UserCompact ImportedBy { get; set; }

        /// <summary>
        /// Non-nullable, so when unset it holds DateTime.MinValue even while IsImported is false.
        /// </summary>
        [DataMember]
        public DateTime ImportedOn { get; set; }

        [DataMember]
        public bool IsPinned { get; set; }

        [DataMember]
        public string RunFolderDeletionState { get; set; }
        
    }

    [DataContract]
    public class Run : RunCompact
    {
        [DataMember]
        public IEnumerable<AnalysisCompact> Analyses { get; set; }

        [DataMember]
        public string SummaryMetrics { get; set; }

        [DataMember]
        public string FlowcellBarcode { get; set; }

        [DataMember]
        public string FlowcellPartNumber { get; set; }
        
        /// <summary>
        /// Expiration dates are non-nullable DateTime values and hold DateTime.MinValue when unset.
        /// </summary>
        [DataMember]
        public DateTime FlowcellExpirationDate { get; set; }

        [DataMember]
        public string FlowcellLotNumber { get; set; }

        [DataMember]
        public string PR2Barcode { get; set; }

        [DataMember]
        public string PR2PartNumber { get; set; }

        [DataMember]
        public DateTime PR2ExpirationDate { get; set; }
        
        [DataMember]
        public string PR2LotNumber { get; set; }
        
        [DataMember]
        public string ReagentBarcode { get; set; }
        
        [DataMember]
        public string ReagentPartNumber { get; set; }
        
        [DataMember]
        public DateTime ReagentExpirationDate { get; set; }
        
        [DataMember]
        public string ReagentLotNumber { get; set; }
        
        [DataMember]
        public string Consumables { get; set; }
        
        [DataMember] 
        public string QcState { get; set; }
        
        [DataMember] 
        public string QcStateDescription { get; set; }
        
        [DataMember] 
        public string InstrumentName { get; set; }
        
        [DataMember] 
        public string RunFolder { get; set; }
        
        [DataMember] 
        public DateTime SequencingStartedOn { get; set; }
        
        [DataMember] 
        public string Description { get; set; }

        [DataMember] 
        public bool IsRunFolderMissing { get; set; }

        [DataMember] 
        public string AggregateStateDescription { get; set; }

        /// <summary>
        /// A List of name and value strings, so metric values of any kind are carried as text.
        /// </summary>
        [DataMember]
        public List<InterOpMetric> InterOpMetrics { get; set; }

        [DataMember]
        public bool IsInactive { get; set; }

        [DataMember] 
        public long MaxClustersPerTile { get; set; }

        [DataMember] 
        public int NumberOfTiles { get; set; }

        [DataMember]
        public string RunStateDescription { get; set; }

        [DataMember]
        public bool ReverseComplementIndexI5 { get; set; }
    }

    [DataContract]
    public class RunMetrics
    {
        /// <summary>
        /// Each metric is nullable, so a metric that has no value yet serializes as null instead of
        /// being mistaken for zero.
        /// </summary>
        [DataMember]
        public long? ClusterCount { get; set; }

        [DataMember]
        public long? ClusterCountPF { get; set; }

        [DataMember]
        public int? LastQscoredCycle { get; set; }

        [DataMember]
        public float? PercentQ30Read1 { get; set; }

        [DataMember]
        public float? PercentQ30Read2 { get; set; }
    }

    /// <summary>
    /// Stores a metric as two strings, leaving any parsing of the value to the reader.
    /// </summary>
    [DataContract]
    public class InterOpMetric
    {
        [DataMember]
        public string InterOpMetricName { get; set; }

        [DataMember]
        public string InterOpMetricValue { get; set; }
    }
}
