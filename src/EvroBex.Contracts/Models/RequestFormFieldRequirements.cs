/*
 * Contact field rules for a request form, each mapped to a snake_case wire string.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    [DataContract]
    public enum RequestFormFieldRequirements
    {
        [EnumMember(Value = "require_email")]
        RequireEmail,
        [EnumMember(Value = "require_phone")]
        RequirePhone,
        /// <summary>
        /// The member name says PhoneAndEmail, but the wire string is require_email_and_phone;
        /// serializers use the EnumMember value.
        /// </summary>
        [EnumMember(Value = "require_email_and_phone")]
        RequirePhoneAndEmail,
        [EnumMember(Value = "require_email_or_phone")]
        RequirePhoneOrEmail,
    }
}
