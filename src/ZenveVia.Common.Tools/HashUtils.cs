using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Serilog;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Static utility methods for computing hash values.
    /// </summary>
    public static class HashUtils
    {
        /// <summary>
        /// Generate hash from the whole contents of file.
        /// </summary>
        /// <typeparam name="TAlg">A concrete type of <see cref="HashAlgorithm" />.</typeparam>
        public static byte[] ComputeHash<TAlg>(string path) where TAlg : HashAlgorithm, new()
        {
            // The file stream is opened and disposed here, while the Stream overloads leave
            // disposal to the caller.
            using var f = File.OpenRead(path);
            return ComputeHash<TAlg>(f);
        }

        /// <summary>
        /// Generate hash from the whole stream contents.
        /// </summary>
        /// <typeparam name="TAlg">A concrete type of <see cref="HashAlgorithm" />.</typeparam>
        public static byte[] ComputeHash<TAlg>(Stream stream) where TAlg : HashAlgorithm, new()
        {
            // The new() constraint rules out abstract types such as SHA256 as TAlg; a concrete
            // subclass is required.
            using var a = new TAlg();
            return a.ComputeHash(stream);
        }

        /// <summary>
        /// Generate hash from the whole byte array.
        /// </summary>
        /// <typeparam name="TAlg">A concrete type of <see cref="HashAlgorithm" />.</typeparam>
        public static byte[] ComputeHash<TAlg>(byte[] bytes) where TAlg : HashAlgorithm, new()
        {
            using var a = new TAlg();
            return a.ComputeHash(bytes);
        }

        /// <summary>
        /// Generate hash from the whole contents of file.
        /// </summary>
        public static byte[] ComputeHash(string path, string hashName)
        {
            using var f = File.OpenRead(path);
            return ComputeHash(f, hashName);
        }

        /// <summary>
        /// Generate hash from the whole stream contents.
        /// </summary>
        public static byte[] ComputeHash(Stream stream, string hashName)
        {
            using var a = HashAlgorithm.Create(hashName);
            // If the name is not recognised, Create returns null and an empty array is returned,
            // which can only equal an empty expected hash.
            return a?.ComputeHash(stream) ?? new byte[0];
        }

        /// <summary>
        /// Generate hash from the whole byte array.
        /// </summary>
        public static byte[] ComputeHash(byte[] bytes, string hashName)
        {
            using var a = HashAlgorithm.Create(hashName);
            return a?.ComputeHash(bytes) ?? new byte[0];
        }

        /// <summary>
        /// Verifies a hash value against the supplied byte array.
        /// </summary>
        /// <remarks>
        /// The method expects a hash value encoded in hex.
        /// </remarks>
        /// <returns>
        /// true if validation was successful, false otherwise.
        /// </returns>
        public static bool VerifyHash(byte[] input, string hashHex)
        {
            // A malformed hex string returns false rather than throwing, so a bad expected hash
            // looks the same as a mismatch.
            return TryParseHex(hashHex, out var hash) && VerifyHash(input, hash);
        }

        /// <summary>
        /// Verifies a hash value against the supplied stream.
        /// </summary>
        /// <remarks>
        /// The method expects a hash value encoded in hex.
        /// </remarks>
        /// <returns>
        /// true if validation was successful, false otherwise.
        /// </returns>
        public static bool VerifyHash(Stream input, string hashHex)
        {
            return TryParseHex(hashHex, out var hash) && VerifyHash(input, hash);
        }

        /// <summary>
        /// Verifies a hash value against the supplied byte array.
        /// </summary>
        /// <remarks>
        /// The method detects hashing algorithm using the length of the hash.
        /// Supported algorithms are MD5, SHA1, SHA256, SHA384 and SHA512.
        /// </remarks>
        /// <returns>
        /// true if validation was successful, false otherwise.
        /// </returns>
        public static bool VerifyHash(byte[] input, byte[] hash)
        {
            return TryGuessHashAlg(hash.Length, out var algName) && VerifyHash(input, hash, algName);
        }

        /// <summary>
        /// Verifies a hash value against the supplied stream.
        /// </summary>
        /// <remarks>
        /// The method detects hashing algorithm using the length of the hash.
        /// Supported algorithms are MD5, SHA1, SHA256, SHA384 and SHA512.
        /// </remarks>
        /// <returns>
        /// true if validation was successful, false otherwise.
        /// </returns>
        public static bool VerifyHash(Stream input, byte[] hash)
        {
            return TryGuessHashAlg(hash.Length, out var algName) && VerifyHash(input, hash, algName);
        }

        /// <summary>
        /// Verifies a hash value against the supplied byte array.
        /// </summary>
        /// <returns>
        /// true if validation was successful, false otherwise.
        /// </returns>
        public static bool VerifyHash(byte[] input, byte[] hash, string algName)
        {
            // Null arguments throw before the try, so they reach the caller. Only failures during
            // hashing are logged and turned into false.
            if (input == null) throw new System.ArgumentNullException(nameof(input));
            if (hash == null) throw new System.ArgumentNullException(nameof(hash));
            if (algName == null) throw new System.ArgumentNullException(nameof(algName));

            try
            {
                return ComputeHash(input, algName).SequenceEqual(hash);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error while comparing hash");
                return false;
            }
        }

        /// <summary>
        /// Verifies a hash value against the supplied stream.
        /// </summary>
        /// <returns>
        /// true if validation was successful, false otherwise.
        /// </returns>
        public static bool VerifyHash(Stream input, byte[] hash, string algName)
        {
            // The stream is read from its current position to the end and is left open. Null
            // arguments still throw before the try.
            if (input == null) throw new System.ArgumentNullException(nameof(input));
            if (hash == null) throw new System.ArgumentNullException(nameof(hash));
            if (algName == null) throw new System.ArgumentNullException(nameof(algName));

            try
            {
                return ComputeHash(input, algName).SequenceEqual(hash);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error while comparing hash");
                return false;
            }
        }

        /// <summary>
        /// Parse string with hash value in hex to byte array.
        /// </summary>
        /// <returns>Hash value as byte array.</returns>
        public static byte[] ParseHex(string hex)
        {
            // Anything TryParseHex rejects, including null, becomes a FormatException here.
            if (!TryParseHex(hex, out var bytes))
                throw new System.FormatException();
            return bytes;
        }

        /// <summary>
        /// Parse string with hash value in hex to byte array.
        /// </summary>
        /// <returns>true if operation was successful, otherwise false.</returns>
        public static bool TryParseHex(string hex, [NotNullWhen(true)] out byte[] bytes)
        {
            bytes = null;
            // Odd lengths cannot form whole bytes and are rejected. An empty string succeeds with
            // an empty array.
            if (hex == null || hex.Length % 2 == 1) return false;

            var value = new byte[hex.Length / 2];
            for (var i = 0; i < value.Length; i++)
            {
                // Any character outside 0-9, A-F and a-f fails the whole parse, so prefixes and
                // separators are not accepted.
                if (!TryParseHexDigit(hex[2 * i], out var h) || !TryParseHexDigit(hex[2 * i + 1], out var l))
                    return false;
                // The first digit is the high nibble. For example, "A1" gives 10 << 4 | 1 = 161
                // (0xA1).
                value[i] = (byte)(h << 4 | l);
            }
            bytes = value;
            return true;
        }

        private static bool TryGuessHashAlg(int length, [NotNullWhen(true)] out string algName)
        {
            // Picks the algorithm from the digest size in bits. For example, a 32-byte hash is 256
            // bits and selects SHA256. Any other length yields false, so the data is never hashed.
            var type = (length * 8) switch
            {
                128 => typeof(MD5),
                160 => typeof(SHA1),
                256 => typeof(SHA256),
                384 => typeof(SHA384),
                512 => typeof(SHA512),
                _ => null
            };
            // FullName gives a name such as "System.Security.Cryptography.SHA256", which the
            // string-based ComputeHash passes to HashAlgorithm.Create.
            algName = type?.FullName;
            return algName != null;
        }

        internal static bool TryParseHexDigit(char c, out byte value)
        {
            if (c >= '0' && c <= '9')
            {
                value = (byte)(c - '0');
                return true;
            }
            if (c >= 'A' && c <= 'F')
            {
                value = (byte)(c - 'A' + 10);
                return true;
            }
            if (c >= 'a' && c <= 'f')
            {
                value = (byte)(c - 'a' + 10);
                return true;
            }
            value = 0;
            return false;
        }
    }
}
