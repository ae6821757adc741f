using System.IO;
using System.Reflection;
using EvroBex.Contracts.Desktop;

namespace EvroBex.Core.Tools
{
    public class ResourceReader : IResourceReader
    {
        public static readonly IResourceReader Default = new ResourceReader();

        public string ReadStringResource(string resourceName)
        {
            return ReadStringResource(Assembly.GetCallingAssembly(), resourceName);
        }

        public string ReadStringResource(Assembly assembly, string resourceName)
        {
            assembly ??= Assembly.GetCallingAssembly();
            using Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        public byte[] ReadBytesResource(string resourceName, Assembly assembly = null)
        {
            assembly ??= Assembly.GetExecutingAssembly();
            using Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            using var reader = new BinaryReader(stream);
            return reader.ReadBytes((int) stream.Length);
        }

        public Stream ReadStream(string resourceName, Assembly assembly = null)
        {
            assembly ??= Assembly.GetExecutingAssembly();
            return assembly.GetManifestResourceStream(resourceName);
        }


        public bool IsResourceExists(string resourceName)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            return stream != null;
        }
    }
}
