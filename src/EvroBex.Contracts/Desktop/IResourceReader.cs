/*
 * Reads named resources as a string, byte array or stream, optionally from a given assembly, and
 * checks whether a resource name exists.
 */
using System.IO;
using System.Reflection;

namespace EvroBex.Contracts.Desktop
{
    public interface IResourceReader
    {
        string ReadStringResource(string resourceName);

        string ReadStringResource(Assembly assembly, string resourceName);

        /// <summary>
        /// The assembly defaults to null; what null selects is left to the implementation.
        /// </summary>
        byte[] ReadBytesResource(string resourceName, Assembly assembly = null);

        Stream ReadStream(string resourceName, Assembly assembly = null);

        bool IsResourceExists(string resourceName);
    }
}
