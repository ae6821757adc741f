/*
 * An immutable bundle of the values for creating a ticket. It has no serialization attributes.
 */
namespace EvroBex.Contracts.Models
{
    public class CreateTicketParams
    {
        /// <summary>
        /// Stores every argument unchecked, so null or empty strings pass straight through.
        /// </summary>
        public CreateTicketParams(string name, string email, string number, string subject, string description, bool toTakeScreenshot)
        {
            Name = name;
            Email = email;
            Number = number;
            Subject = subject;
            Description = description;
            ToTakeScreenshot = toTakeScreenshot;
        }

        public string Name { get; }

        public string Email { get; }

        public string Number { get; }

        public string Subject { get; }

        public string Description { get; }

        /// <summary>
        /// A get-only bool that the caller sets once through the constructor.
        /// </summary>
        public bool ToTakeScreenshot { get; }
    }
}
