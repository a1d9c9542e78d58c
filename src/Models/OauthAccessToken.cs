/*
 * Data contract for the token endpoint's JSON. OauthCallback reads only access_token, and every
 * field, including expires_in, is text.
 */
using System.Runtime.Serialization;

namespace minimalist_oauth_rp.Models
{
    [DataContract]
    public class OauthAccessToken
    {
        [DataMember]
        public string scope { get; set; }
        [DataMember]
        public string expires_in { get; set; }
        [DataMember]
        public string token_type { get; set; }
        [DataMember]
        public string access_token { get; set; }
    }


}
