/*
 * Data contracts for managing kits: setting up, creating and updating a kit, adding a resource to
 * a kit, and creating libraries. KitSetupRequest and KitUpdateRequest have the same members,
 * except that the update adds a numeric Id. CreateKitRequest has the same shape but no Resources
 * list. Each resource is described by a KitResource with a name, type, format and value, all
 * strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    [DataContract]
    public class KitSetupRequest
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string IndexStrategy { get; set; }

        [DataMember]
        public string ReadType { get; set; }

        /// <summary>
        /// Named DefaultReadLength1 and DefaultReadLength2 here, while KitSetup uses
        /// DefaultRead1Length and DefaultRead2Length. Because DataMember takes its name from the
        /// property by default, the serialized names of the two contracts differ.
        /// </summary>
        [DataMember]
        public int DefaultReadLength1 { get; set; }

        [DataMember]
        public int DefaultReadLength2 { get; set; }

        [DataMember]
        public List<string> SupportedModules { get; set; }

        [DataMember]
        public List<IndexSequence> SupportedIndices { get; set; }

        [DataMember]
        public List<KitResource> Resources { get; set; }
    }

    [DataContract]
    public class KitResource
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Format { get; set; }

        [DataMember]
        public string Value { get; set; }
    }


    [DataContract]
    public class CreateKitRequest 
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string IndexStrategy { get; set; }

        [DataMember]
        public string ReadType { get; set; }

        [DataMember]
        public int DefaultReadLength1 { get; set; }

        [DataMember]
        public int DefaultReadLength2 { get; set; }

        [DataMember]
        public List<string> SupportedModules { get; set; }

        /// <summary>
        /// Unlike KitSetupRequest and KitUpdateRequest, this contract has no Resources list.
        /// </summary>
        [DataMember]
        public List<IndexSequence> SupportedIndices { get; set; }
    }

     /// <summary>
     /// Has the same four string members as KitResource, plus a numeric Id.
     /// </summary>
     [DataContract]
    public class CreateKitResourceRequest 
    {
         [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Format { get; set; }

        [DataMember]
        public string Value { get; set; }

    }

    [DataContract]
    public class CreateLibrariesRequest
    {
        [DataMember]
        public List<LibraryDto> Libraries { get; set; }
    }

    /// <summary>
    /// A library refers to a sample through the string SampleId and SampleName, and to two indexes
    /// through the string Index1Id and Index2Id. PlateWell gives its plate well position.
    /// </summary>
    [DataContract]
    public class LibraryDto
    {
        [DataMember]
        public string SampleId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string SampleName { get; set; }
        [DataMember]
        public string Index1Id { get; set; }
        [DataMember]
        public string Index2Id { get; set; }
        [DataMember]
        public string PlateWell { get; set; }
    }

    [DataContract]
    public class KitUpdateRequest
    {
        /// <summary>
        /// The only member that KitSetupRequest does not have; every other member matches it in
        /// name and type.
        /// </summary>
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string IndexStrategy { get; set; }

        [DataMember]
        public string ReadType { get; set; }

        [DataMember]
        public int DefaultReadLength1 { get; set; }

        [DataMember]
        public int DefaultReadLength2 { get; set; }

        [DataMember]
        public List<string> SupportedModules { get; set; }

        [DataMember]
        public List<IndexSequence> SupportedIndices { get; set; }

        [DataMember]
        public List<KitResource> Resources { get; set; }
    }
}
