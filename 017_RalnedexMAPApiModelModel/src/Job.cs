/*
 * Defines a Job record with a name, a configuration held as a JSON string, state and last start
 * and end times, plus two settings contracts whose public fields carry cleanup and database backup
 * options.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class Job : BaseModel
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string JsonConfig { get; set; }

        [DataMember]
        public string State { get; set; }
        
        [DataMember]
        public string StateDescription { get; set; }
        
        /// <summary>
        /// Non-nullable, so when unset these dates hold DateTime.MinValue rather than null.
        /// </summary>
        [DataMember]
        public DateTime LastStartDate { get; set; }
        
        [DataMember]
        public DateTime LastEndDate { get; set; }
    }

    [DataContract]
    public class CleanUpJobSettings
    {
        [DataMember]
        public string AnalysisFolderBase;

        [DataMember]
        public int AnalysisFolderCleanupIntervalMinutes;

        /// <summary>
        /// Float rather than int, so fractional day and run values can be carried.
        /// </summary>
        [DataMember]
        public float AnalysisFolderDeleteAfterDays;

        [DataMember]
        public float AnalysisFolderDeleteAfterRuns;

        [DataMember]
        public bool Enabled;
    }

    [DataContract]
    public class BackupDatabaseSettings
    {
        [DataMember]
        public string DatabaseBackupPath;

        [DataMember]
        public float DatabaseBackupPeriod;

        [DataMember]
        public int NumberOfBackupsToKeep;
    }
}
