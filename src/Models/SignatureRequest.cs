/*
 * Data contracts for the JSON body of a signing-process request, nested from SignatureRequest
 * through Signer, Parameters and SignatureField down to Location and Appearance. Every member sets
 * EmitDefaultValue to false, so a null value leaves its member out of the JSON instead of writing
 * null. The same rule hides default numbers, which matters for Rectangle.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace minimalist_oauth_rp.Models
{
    [DataContract]
    public class SignatureRequest
    {
        [DataMember(EmitDefaultValue = false)]
        public string process_type { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Signer signer { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public List<string> ui_locales { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Timestamp timestamp { get; set; }
        /// <summary>
        /// SignManager.ActualizarRedirectUri sets finish_callback_url on the JSON text, replacing
        /// any value serialized here.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string finish_callback_url { get; set; }
        /// <summary>
        /// Each inner list becomes a nested JSON array, for example [["a","b"]].
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public List<List<string>> labels { get; set; }
    }

    [DataContract]
    public class Signer
    {
        [DataMember(EmitDefaultValue = false)]
        public string signature_policy_id { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Parameters parameters { get; set; }
    }

    [DataContract]
    public class Parameters
    {
        [DataMember(EmitDefaultValue = false)]
        public string type { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string default_digest_algorithm { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string location { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public SignatureField signature_field { get; set; }

    }

    [DataContract]
    public class SignatureField
    {
        [DataMember(EmitDefaultValue = false)]
        public string name { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Location location { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Appearance appearance { get; set; }
    }

    [DataContract]
    public class Location
    {
        [DataMember(EmitDefaultValue = false)]
        public Page page { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Rectangle rectangle { get; set; }
    }

    [DataContract]
    public class Page
    {
        /// <summary>
        /// The page number is sent as a string, for example "1", not as a JSON number.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string number { get; set; }
    }

    /// <summary>
    /// With EmitDefaultValue false, an int of 0 is not written. A rectangle at x 0, y 0 is sent
    /// with no "x" or "y" members at all.
    /// </summary>
    [DataContract]
    public class Rectangle
    {
        [DataMember(EmitDefaultValue = false)]
        public int x { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int y { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int height { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int width { get; set; }
    }

    [DataContract]
    public class Appearance
    {
        [DataMember(EmitDefaultValue = false)]
        public BackgroundImage background_image { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public SignatureDetails signature_details { get; set; }
    }

    [DataContract]
    public class BackgroundImage
    {
        /// <summary>
        /// The image travels as one string in the JSON.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string binary { get; set; }

    }

    [DataContract]
    public class SignatureDetails
    {
        [DataMember(EmitDefaultValue = false)]
        public List<Detail> details { get; set; }
    }

    /// <summary>
    /// Each member that is left null is dropped, so a detail may send only the members it uses.
    /// </summary>
    [DataContract]
    public class Detail
    {
        [DataMember(EmitDefaultValue = false)]
        public string type { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string value { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string title { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string timezone { get; set; }
    }


    [DataContract]
    public class Timestamp
    {
        [DataMember(EmitDefaultValue = false)]
        public string provider_id { get; set; }

    }
}
