/*
 * Fills what net48 lacks of the newer .NET calls the app makes, beside what the Polyfill package
 * gives: double.IsFinite, Environment.ProcessPath (the entry assembly's file, which under Mono is
 * EvneVia.exe rather than the runtime, and the same path on Windows), Select over a
 * MatchCollection, and ECDsa's SubjectPublicKeyInfo import and VerifyData with a signature
 * format (net48's VerifyData already takes the IEEE P1363 form).
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
        Rfc3279DerSequence,
    }
}

namespace EvneVia
{
    internal static class Compat
    {
        /// <summary>
        /// DER header of a P-256 SubjectPublicKeyInfo: SEQUENCE, the id-ecPublicKey and prime256v1
        /// identifiers, and the BIT STRING that holds the 65-byte uncompressed point 04 || X || Y.
        /// </summary>
        private static readonly byte[] P256SpkiHeader =
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
            0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04,
        };

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(Environment)
        {
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }

        public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector) =>
            matches.Cast<Match>().Select(selector);

        public static void ImportSubjectPublicKeyInfo(this ECDsa key, byte[] source, out int bytesRead)
        {
            if (source.Length < P256SpkiHeader.Length + 64 || !source.Take(P256SpkiHeader.Length).SequenceEqual(P256SpkiHeader))
                throw new CryptographicException("Only P-256 public keys are supported.");
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = source.Skip(P256SpkiHeader.Length).Take(32).ToArray(),
                    Y = source.Skip(P256SpkiHeader.Length + 32).Take(32).ToArray(),
                },
            });
            bytesRead = P256SpkiHeader.Length + 64;
        }

        public static bool VerifyData(this ECDsa key, byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) =>
            signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                ? key.VerifyData(data, signature, hashAlgorithm)
                : throw new NotSupportedException(signatureFormat.ToString());
    }
}
