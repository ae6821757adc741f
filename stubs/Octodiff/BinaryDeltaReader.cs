// Octodiff (not served here): reader of Octodiff's binary delta format: "OCTODELTA", version 0x01, hash algorithm name,
// int32 hash length + hash of the new file, ">>>", then commands 0x60 copy (int64 offset, int64 length of the basis file)
// and 0x80 data (int64 length + bytes).
using System.Security.Cryptography;
using System.Text;
using Octodiff.Diagnostics;

namespace Octodiff.Core;

public class BinaryDeltaReader
{
    private static readonly byte[] Header = Encoding.ASCII.GetBytes("OCTODELTA");
    private static readonly byte[] EndOfMetadata = Encoding.ASCII.GetBytes(">>>");
    private const byte CopyCommand = 0x60;
    private const byte DataCommand = 0x80;

    private readonly BinaryReader reader;
    private readonly ConsoleProgressReporter progressReporter;
    private string hashAlgorithm;

    public BinaryDeltaReader(Stream stream, ConsoleProgressReporter progressReporter)
    {
        reader = new BinaryReader(stream);
        this.progressReporter = progressReporter;
    }

    public byte[] ExpectedHash { get; private set; }

    public HashAlgorithm CreateHashAlgorithm() => hashAlgorithm == "SHA1"
        ? SHA1.Create()
        : throw new InvalidDataException($"Unsupported hash algorithm {hashAlgorithm} in the delta");

    private void ReadMetadata()
    {
        reader.BaseStream.Seek(0, SeekOrigin.Begin);
        if (!reader.ReadBytes(Header.Length).AsSpan().SequenceEqual(Header) || reader.ReadByte() != 0x01)
            throw new InvalidDataException("Not an Octodiff delta of version 1: its header is wrong.");

        hashAlgorithm = reader.ReadString();
        ExpectedHash = reader.ReadBytes(reader.ReadInt32());
        if (!reader.ReadBytes(EndOfMetadata.Length).AsSpan().SequenceEqual(EndOfMetadata))
            throw new InvalidDataException("The delta's metadata does not end with \">>>\".");
    }

    public void Apply(Action<byte[]> writeData, Action<long, long> copy)
    {
        ReadMetadata();
        var fileLength = reader.BaseStream.Length;
        while (reader.BaseStream.Position != fileLength)
        {
            var command = reader.ReadByte();
            progressReporter.ReportProgress("Applying delta", reader.BaseStream.Position, fileLength);

            if (command == CopyCommand)
            {
                var start = reader.ReadInt64();
                var length = reader.ReadInt64();
                copy(start, length);
            }
            else if (command == DataCommand)
            {
                var length = reader.ReadInt64();
                var soFar = 0L;
                while (soFar < length)
                {
                    var bytes = reader.ReadBytes((int)Math.Min(length - soFar, 1024 * 1024 * 4));
                    if (bytes.Length == 0)
                        throw new EndOfStreamException("The delta file ends inside a data command.");
                    soFar += bytes.Length;
                    writeData(bytes);
                }
            }
            else
            {
                throw new InvalidDataException($"Unknown command {command} in the delta file.");
            }
        }
    }
}
