using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ObteVio
{
    /// <summary>
    /// SHA-256 identity for a published asset – the receiving end proves the bytes.
    /// </summary>
    /// <remarks>
    /// A publisher vouches for exact bytes only by attaching this to anchored release metadata.
    /// Unknown fields are ignored so additive metadata cannot change a trusted digest.
    /// </remarks>
    internal sealed class AssetDigest
    {
        public string Sha256Hex { get; }
        public long Size { get; }

        internal AssetDigest(string sha256Hex, long size)
        {
            if (!IsValidSha256(sha256Hex)) throw new ArgumentException("Invalid SHA-256.", nameof(sha256Hex));
            // Size must be 1 byte to 1 GiB, so a digest cap can never be zero or exceed the
            // no-digest cap.
            if (size < 1L || size > UpdateAssetIntegrity.MaxAssetBytes) throw new ArgumentOutOfRangeException(nameof(size));
            // The hex is stored in lower case to match the lower-case hex that Matches computes,
            // using an ordinal compare.
            Sha256Hex = sha256Hex.ToLowerInvariant();
            Size = size;
        }

        internal static bool IsValidSha256(string? value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (var ch in value)
            {
                // Only ASCII hex is accepted; char.IsDigit would also let other Unicode digits
                // through.
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F')))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Proves the bytes that were just downloaded are the bytes that were published, and only those.
    /// This does not rebuild or summarize the installed payload; the signed directory manifest owns that.
    /// </summary>
    internal static class UpdateAssetIntegrity
    {
        public const long MaxAssetBytes = 1024L * 1024L * 1024L;

        /// <summary>
        /// With no digest the cap falls back to 1 GiB (1073741824 bytes).
        /// </summary>
        public static long DownloadCap(AssetDigest? digest) => digest?.Size ?? MaxAssetBytes;

        public static async Task<long> CopyWithCapAsync(System.IO.Stream source, System.IO.Stream destination, long maxBytes, Action<long>? onProgress, CancellationToken ct)
        {
            if (maxBytes < 1L) throw new ArgumentOutOfRangeException(nameof(maxBytes));

            var buffer = new byte[81920];
            long total = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var n = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                if (n == 0) return total;
                // The check is written as a subtraction so total + n can never overflow, and no
                // bytes past the cap reach the destination.
                if (n > maxBytes - total) throw new System.IO.InvalidDataException("Update download is larger than the published size.");
                await destination.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                total += n;
                onProgress?.Invoke(total);
            }
        }

        // --- Integrity -----------------------------------------------------

        public static bool Matches(string filePath, AssetDigest? digest, out string? reason)
        {
            reason = null;
            // A null digest passes; the caller is responsible for deciding whether an unvouched
            // asset is acceptable.
            if (digest == null) return true;                 // nothing vouched for it
            try
            {
                using (var openFile = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    return Matches(openFile, digest, out reason);
                }
            }
            catch (Exception)
            {
                reason = "file unreadable";
                return false;
            }
        }

        /// <summary>Applies the same digest gate to an already-bounded, caller-owned file stream.</summary>
        public static bool Matches(System.IO.Stream openFile, AssetDigest? digest, out string? reason)
        {
            reason = null;
            if (digest == null) return true;                 // nothing vouched for it
            try
            {
                // The stream is rewound so the hash covers the whole file even if the caller
                // already read from it.
                openFile.Seek(0, System.IO.SeekOrigin.Begin);
                // The cheap size check runs before hashing, so a wrong-sized file is rejected
                // without reading it in full.
                if (openFile.Length != digest.Size)
                {
                    reason = "size mismatch";
                    return false;
                }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var raw = sha.ComputeHash(openFile);
                    var hex = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
                    if (!string.Equals(hex, digest.Sha256Hex, StringComparison.Ordinal))
                    {
                        reason = "sha256 mismatch";
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                reason = "file unreadable";
                return false;
            }
        }
    }
}
