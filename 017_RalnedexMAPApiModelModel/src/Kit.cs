/*
 * Describes a kit in two tiers: KitCompact holds the name, index strategy, read type and whether a
 * user added it, and Kit adds a description, default read lengths, supported modules, resources
 * and index sequences.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class KitCompact : BaseModel
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string IndexStrategy { get; set; }

        [DataMember]
        public string ReadType { get; set; }

        [DataMember]
        public bool UserAdded { get; set; }
    }

    [DataContract]
    public class Kit : KitCompact
    {
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public int DefaultReadLength1 { get; set; }

        [DataMember]
        public int DefaultReadLength2 { get; set; }

        /// <summary>
        /// Held as one string, unlike Resources and IndexSequence, which are lists.
        /// </summary>
        [DataMember]
        public string SupportedModules { get; set; }

        [DataMember]
        public List<KitResources> Resources { get; set; }

        [DataMember]
        public List<IndexSequence> IndexSequence { get; set; }
    }
}
