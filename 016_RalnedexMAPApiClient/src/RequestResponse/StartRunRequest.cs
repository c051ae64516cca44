using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
// ReSharper disable InconsistentNaming
namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Request to start a Run
    /// </summary>
    [DataContract]
    public class StartRunRequest
    {
        /// <summary>
        /// The unique identifier of the Run
        /// </summary>
        /// <example>1</example>
        [DataMember]
        public long Id { get; set; }

        /// <summary>
        /// Name of the Run as configured on the instrument
        /// </summary>
        /// <example>My Experiment</example>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Barcode of the Flowcell sensor
        /// </summary>
        /// <example>AE000120-TP-0663</example>
        [DataMember]
        public string FlowcellBarcode { get; set; }

        /// <summary>
        /// The date when the Flowcell expires
        /// </summary>
        /// <example>2015-11-31</example>
        [DataMember]
        public DateTime FlowcellExpirationDate { get; set; }

        /// <summary>
        /// The manufacturing lot number of the Flowcell
        /// </summary>
        /// <example>AE000120</example>
        [DataMember]
        public string FlowcellLotNumber { get; set; }

        /// <summary>
        /// The manufacturing part number of the Flowcell
        /// </summary>
        /// <example>20012829</example>
        [DataMember]
        public string FlowcellPartNumber { get; set; }

        /// <summary>
        /// Barcode of the Flowcell PR2 sensor
        /// </summary>
        /// <example>AE000117-TP-0182</example>
        [DataMember]
        public string PR2Barcode { get; set; }

        /// <summary>
        /// The date when the PR2 expires
        /// </summary>
        /// <example>2015-11-30</example>
        [DataMember]
        public DateTime PR2ExpirationDate { get; set; }

        /// <summary>
        /// The manufacturing lot number of the PR2
        /// </summary>
        /// <example>AE000117</example>
        [DataMember]
        public string PR2LotNumber { get; set; }

        /// <summary>
        /// The manufacturing part number of the PR2
        /// </summary>
        /// <example>300000010044</example>
        [DataMember]
        public string PR2PartNumber { get; set; }

        /// <summary>
        /// Barcode of the Reagent sensor
        /// </summary>
        /// <example>12345ABC</example>
        [DataMember]
        public string ReagentBarcode { get; set; }

        /// <summary>
        /// The date when the Reagent expires
        /// </summary>
        /// <example>2015-11-31</example>
        [DataMember]
        public DateTime ReagentExpirationDate { get; set; }

        /// <summary>
        /// The manufacturing lot number of the Reagent
        /// </summary>
        /// <example>12345ABC</example>
        [DataMember]
        public string ReagentLotNumber { get; set; }

        /// <summary>
        /// The manufacturing part number of the Reagent
        /// </summary>
        /// <example>300000010044</example>
        [DataMember]
        public string ReagentPartNumber { get; set; }

        /// <summary>
        /// Name of the instrument
        /// </summary>
        /// <example>NS5001394</example>
        [DataMember]
        public string InstrumentName { get; set; }

        /// <summary>
        /// Latest run folder of the run
        /// </summary>
        /// <example>NS5001394</example>
        [DataMember]
        public string RunFolder { get; set; }

        /// <summary>
        /// RTA chemestry Version
        /// </summary>
        /// <example>2</example>
        [DataMember]
        public short ChemistryVersion { get; set; }

        /// <summary>
        /// RTA output folder if it has changed, i.e. if output folder is locked before go.exe runs
        /// </summary>
        [DataMember]
        public string OutputFolder { get; set; }

        ///<summary>List of consumable used during the Run</summary>
        [DataMember]
        public List<ConsumableDto> Consumables { get; set; }

        /// <summary>
        /// RTA sample sheet location
        /// </summary>
        [DataMember]
        public string SampleSheetDirectory { get; set; }

        /// <summary>
        /// Maximum cluster count per tile corresponding to the user defined value
        /// </summary>
        [DataMember]
        public long MaxClustersPerTile { get; set; }

        /// <summary>
        /// Number of tiles utilized by the selected flowcell
        /// </summary>
        [DataMember]
        public int NumberOfTiles { get; set; }
    }

    /// <summary>
    /// Consumable used during a Run
    /// </summary>
    [DataContract]
    public class ConsumableDto
    {
        /// <summary>
        /// Barcode of the consumable
        /// </summary>
        [DataMember]
        public string Barcode { get; set; }

        /// <summary>
        /// Part number of the consumable
        /// </summary>
        [DataMember]
        public string PartNumber { get; set; }

        /// <summary>
        /// Lot number of the consumable
        /// </summary>
        [DataMember]
        public string LotNumber { get; set; }

        /// <summary>
        /// Expiration Date of the consumable
        /// </summary>
        /// <example>2015-11-30</example>
        [DataMember]
        public string ExpirationDate { get; set; }

        /// <summary>
        /// Type of consumable
        /// </summary>
        [DataMember]
        public string Type { get; set; }
    }
}
