/*
 * Holds the name of one video adapter.
 */
namespace Brinefen.Contracts.Models.SystemInfo
{
    using System.Runtime.Serialization;

    [DataContract]
    public class Video
    {
        public Video()
        {
        }

        public Video(string name)
        {
            // A null name is replaced with an empty string, so this constructor never leaves Name
            // null.
            Name = name ?? "";
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
