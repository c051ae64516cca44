using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Each request carries one result. Format describes Value, and Value is Base64, so the service
    /// cannot read the payload without a matching Format. A null LibraryId means the result does
    /// not belong to any library.
    /// </summary>
    public class UpdateAnalysisRequest
    {
        ///<summary>Library the result belongs to or NULL if the result does not depend on a library.</summary>
        [DataMember]
        public long? LibraryId
        {
            get;
            set;
        }

        ///<summary>Content type of the result, i.e. application/string.</summary>
        [DataMember]
        public string Format
        {
            get;
            set;
        }

        ///<summary>Unique identifier of teh result, i.e. MappedReadsCount.</summary>
        [DataMember]
        public string Type
        {
            get;
            set;
        }

        ///<summary>Base64 encoded content of the result, i.e. ewogICJBbmFseX.</summary>
        [DataMember]
        public string Value
        {
            get;
            set;
        }
    }
}
