/*
 * Data contract for the authn_details object inside the user-info JSON. Each string is filled from
 * the JSON member of the same name.
 */
using System.Runtime.Serialization;

namespace minimalist_oauth_rp.Models
{
    [DataContract]
    public class AuthnDetails
    {
        [DataMember]
        public string authnFlow { get; set; }
        [DataMember]
        public string authnLevel { get; set; }
        [DataMember]
        public string directSso { get; set; }
        [DataMember]
        public string targetAcr { get; set; }
        [DataMember]
        public string bak_authenticated { get; set; }
    }

}
