/*
 * Declares uploading either a byte array under a filename, with an optional media type, or a file
 * given by its path.
 */
using System.Threading.Tasks;
using EvroBex.Contracts.Models;

namespace EvroBex.Core.Services
{
    public interface IFilePusher
    {
        Task<FilePusherResponse> Upload(byte[] byteArray, string filename, string? mediaType = null);
        Task<FilePusherResponse> Upload(string filePath);
    }
}
