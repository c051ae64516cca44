/*
 * Defines two standalone contracts without an Id: SystemInfo, a version and instrument name that
 * GeneralInfo nests, and ServiceAccountInfo, a service account's type and user name, whether job
 * and analysis services share it, and a message.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class SystemInfo
    {
        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string InstrumentName { get; set; }
    }

    [DataContract]
    public class ServiceAccountInfo
    {
        [DataMember]
        public string AccountType { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public bool IsJobServiceAccountSameAsAnalysisService { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
