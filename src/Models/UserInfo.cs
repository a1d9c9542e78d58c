/*
 * Target type when OauthCallback deserializes the user-info JSON, and the model of the Login view.
 * It has no DataContract attribute, so the serializer maps every public read/write property by its
 * own name. Members absent from the response stay null. Date-like values such as birthdate,
 * not_before and not_after stay as text.
 */
namespace minimalist_oauth_rp.Models
{
    public class UserInfo
    {
        public string sub { get; set; }
        /// <summary>
        /// The nested object is read through the AuthnDetails contract.
        /// </summary>
        public AuthnDetails authn_details { get; set; }
        public string pais { get; set; }
        public string subject { get; set; }
        public string naturalPersonSemanticsIdentifier { get; set; }
        public string given_name { get; set; }
        public string policy_identifier { get; set; }
        public string tsl { get; set; }
        public string organization { get; set; }
        public string cif { get; set; }
        public string surname1 { get; set; }
        public string surname2 { get; set; }
        public string name { get; set; }
        public string domain { get; set; }
        public string birthdate { get; set; }
        public string family_name { get; set; }
        public string dni { get; set; }
        public string not_after { get; set; }
        public string person_status { get; set; }
        public string tipoAfirma { get; set; }
        public string firmaCualificada { get; set; }
        public string serial_number { get; set; }
        public string country { get; set; }
        public string fea_owner { get; set; }
        public string not_before { get; set; }
        public string legalPersonSemanticsIdentifier { get; set; }
        public string issuer { get; set; }
        public string email { get; set; }
        public string register_type { get; set; }
        public string acr { get; set; }
        /// <summary>
        /// amr is the only array member, read from a JSON array of strings.
        /// </summary>
        public string[] amr { get; set; }
    }
}
