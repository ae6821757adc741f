using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public class Shop
    {
        [DataMember(Name = "subdomain")]
        public string SubDomain { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "phone_number")]
        public string PhoneNumber { get; set; }

        [DataMember(Name = "contact_email")]
        public string ContactEmail { get; set; }

        [DataMember(Name = "branding_icon")]
        public string BrandingIcon { get; set; }

        [DataMember(Name = "branding_logo")]
        public string BrandingLogo { get; set; }
    }
}
