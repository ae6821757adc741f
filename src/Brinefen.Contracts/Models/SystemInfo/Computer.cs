namespace Brinefen.Contracts.Models.SystemInfo
{
    using System.Runtime.Serialization;

    [DataContract]
    public class Computer
    {
        public Computer()
        {
        }

        public Computer(string hostName, string manufacturer, string model, string type, string domain, string serialNumber)
        {
            HostName = hostName;
            Manufacturer = manufacturer;
            Model = model;
            Type = type;
            Domain = domain;
            SerialNumber = serialNumber;
        }

        [DataMember(Name = "hostname")]
        public string HostName { get; set; }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; set; }

        [DataMember(Name = "model")]
        public string Model { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "domain")]
        public string Domain { get; set; }

        [DataMember(Name = "serial_number")]
        public string SerialNumber { get; set; }
    }

    [DataContract]
    public class Cpu
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; set; }
    }

    [DataContract]
    public class Hdd
    {
        [DataMember(Name = "manufacturer")]
        public string Manufacturer { get; set; }

        [DataMember(Name = "size")]
        public string Size { get; set; }
    }

    [DataContract]
    public record Motherboard(
        [property: DataMember(Name = "product")] string Product,
        [property: DataMember(Name = "manufacturer")] string Manufacturer,
        [property: DataMember(Name = "serial_number")] string SerialNumber);

    // Sent empty by this agent: the macOS code collects neither.
    public class StartupApplication { }
    public class ServiceItem { }
}
