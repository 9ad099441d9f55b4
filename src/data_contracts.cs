/*
 * Classes that define the shape of JSON records, mapping each key named in DataMember to a
 * property or field so a data contract serializer can fill them.
 */
using RestSharp;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SyneDex
{
    [DataContract]
    class XBRLTagSearchResult
    {
        [DataMember(Name = "tag")]
        public string LocalName { get; set; }


        /// <summary>
        /// Nullable so that an absent key leaves null rather than false.
        /// </summary>
        [DataMember(Name = "is_ifrs")]
        public bool? IsIFRS { get; set; }

        [DataMember(Name = "is_ifrs_gaap")]
        public bool? IsIFRSAndGAAp { get; set; }

        [DataMember(Name = "percentReporting")]
        public int? Popularity { get; set; }


    }

    [DataContract]
    class BlockTextTag
    {

        /// <summary>
        /// A public field, which DataMember serializes the same way as a property.
        /// </summary>
        [DataMember(Name = "value")]
        public string Value;
    }
    [DataContract]
    class DocumentType
    {
        [DataMember(Name = "arcrole")]
        public int Arcrole { get; set; }

        [DataMember(Name = "documentType")]
        public string _DocumentType { get; set; }

        [DataMember(Name = "longName")]
        public string LongName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }


    }

}
