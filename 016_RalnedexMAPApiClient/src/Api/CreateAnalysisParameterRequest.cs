/*
 * Data contracts for a request that carries a list of analysis parameters. Each ParameterDto holds
 * the library id and name, format, type, value and parameter name, all as strings.
 */
namespace Ralnedex.MAP.Api.Client.Api
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class CreateAnalysisParameterRequest
    {
        [DataMember]
        public List<ParameterDto> Parameters { get; set; }
    }

    [DataContract]
    public class ParameterDto
    {
        /// <summary>
        /// A string here, while CreateAnalysisResultRequest uses a nullable long for LibraryId.
        /// </summary>
        [DataMember]
        public string LibraryId { get; set; }
        [DataMember]
        public string Format { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public string LibraryName { get; set; }
        [DataMember]
        public string Name { get; set; }
    }
}
