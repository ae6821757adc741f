using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class Shop
    {
        [DataMember(Name = "subdomain")]
        public string SubDomain { get; set; }

        [DataMember(Name = "branding_icon")]
        public string BrandingIcon { get; set; }

        [DataMember(Name = "branding_logo")]
        public string BrandingLogo { get; set; }
    }
}
