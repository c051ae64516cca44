/*
 * Wraps one page of items of any type T together with the total count, the sort field and
 * direction, and the Offset and Limit that bound the page.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ralnedex.MAP.Api.Model;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class ListResponse<T>
    {
        [DataMember]
        public int TotalCount { get; set; }

        [DataMember]
        public string SortBy { get; set; }

        [DataMember]
        public string SortDir { get; set; }

        [DataMember]
        public int Offset { get; set; }

        [DataMember]
        public int Limit { get; set; }

        [DataMember]
        public IEnumerable<T> Items { get; set; }
    }
}
