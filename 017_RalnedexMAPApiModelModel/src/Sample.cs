/*
 * Describes a sample in two tiers: SampleCompact holds the name, a library count and its creator,
 * and Sample adds the libraries and a description.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class SampleCompact : BaseModel
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Stored apart from Libraries; nothing here keeps the two in step.
        /// </summary>
        [DataMember]
        public int LibraryCount { get; set; }

        [DataMember]
        public UserCompact CreatedByUser { get; set; }
    }

    [DataContract]
    public class Sample : SampleCompact
    {
        [DataMember]
        public IEnumerable<Library> Libraries { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
