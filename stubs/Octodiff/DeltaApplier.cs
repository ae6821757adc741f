// Octodiff (not served here): the delta applier the installer calls, for Octodiff's binary delta format.
using System.Security.Cryptography;

namespace Octodiff.Core;

public class DeltaApplier
{
    public bool SkipHashCheck { get; set; }

    public void Apply(Stream basisFileStream, BinaryDeltaReader delta, Stream outputStream)
    {
        var buffer = new byte[4 * 1024 * 1024];
        delta.Apply(
            data => outputStream.Write(data, 0, data.Length),
            (startPosition, length) =>
            {
                basisFileStream.Seek(startPosition, SeekOrigin.Begin);
                int read;
                long soFar = 0;
                while (soFar < length && (read = basisFileStream.Read(buffer, 0, (int)Math.Min(length - soFar, buffer.Length))) > 0)
                {
                    soFar += read;
                    outputStream.Write(buffer, 0, read);
                }
            });

        if (SkipHashCheck)
            return;

        outputStream.Seek(0, SeekOrigin.Begin);
        var actualHash = delta.CreateHashAlgorithm().ComputeHash(outputStream);
        if (!actualHash.AsSpan().SequenceEqual(delta.ExpectedHash))
            throw new InvalidDataException("The patched file does not have the hash the delta expects: the delta was made from another basis file.");
    }
}
