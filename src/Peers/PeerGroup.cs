/*
 * Reads the user's peer groups and company lists from the web API through the shared RestSharp
 * client and maps the JSON replies onto the data-contract classes below. Both company lookups go
 * through CompanyAPIRequest, which posts a JSON body with a single key naming the filter. Any
 * unsuccessful response yields an empty collection instead of an error.
 */
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SyneDex
{
    internal static class PeerGroup
    {
        public static IEnumerable<string> GetMyPeerGroups()
        {
            var request = new RestRequest("api/userPeerGroups");
            var response = MiveviaAPIClient.RestSharpClient.Get<IEnumerable<UserCreatedPeerGroup>>(request);
            if (response.IsSuccessful)
            {
                var rtn = response.Data.Select(g => g.Name).ToList();
                // "-None-" is put first, so index 0 stands for no group; on failure the list is
                // empty and lacks this entry.
                rtn.Insert(0, "-None-");
                return rtn;
            }
            else
            {
                return new string[0];
            }
        }

        public static IEnumerable<APIXBRLCompany> GetMyPeerGroupCompanies(string group)
        {
            return CompanyAPIRequest("peerGroup", group);
        }

        public static IEnumerable<APIXBRLCompany> CompanyAPIRequest(string parameterName, object parameterValue)
        {
            // For example, ("peerGroup", "Banks") posts {"peerGroup":"Banks"}, and a list of IDs
            // is sent as a JSON array under "miveviaEntityIds".
            var request = new RestRequest("api/companies").AddJsonBody(new Dictionary<string, object> { { parameterName, parameterValue } });
            var response = MiveviaAPIClient.RestSharpClient.Post<IEnumerable<APIXBRLCompany>>(request);
            if (response.IsSuccessful)
            {
                return response.Data;
            }
            else
            {
                return new APIXBRLCompany[0];
            }
        }


        public static IEnumerable<APIXBRLCompany> GetCustomPeerGroupCompanies(IEnumerable<int> customListEntityIDs)
        {
            return CompanyAPIRequest("miveviaEntityIds", customListEntityIDs);
        }

    }

    [DataContract]
    public class APIXBRLCompany
    {
        [DataMember(Name = "entity_name")]
        public string EntityName { get; set; }

        [DataMember(Name = "ticker")]
        public string Ticker { get; set; }
        [DataMember(Name = "sic_code")]
        public int SICCode { get; set; }

    }

    [DataContract]
    public class UserCreatedPeerGroup
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
