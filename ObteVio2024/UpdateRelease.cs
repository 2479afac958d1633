using System;
using System.Net.Http;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Everything the update dialog and the download path need from the feed.
    /// </summary>
    internal sealed class ReleaseInfo
    {
        public string Tag { get; }
        public Version Version { get; }
        public string Name { get; }
        public string Notes { get; }
        public string ReleasePageUrl { get; }
        public string? MsiUrl { get; }
        public string? UpdateZipUrl { get; }
        public string Source { get; }

        /// <summary>
        /// Digests the feed vouched for, keyed by the asset the digest actually describes.
        /// Unknown metadata is ignored before any field path can reject trusted bytes.
        /// </summary>
        public AssetDigest? MsiDigest { get; }
        public AssetDigest? UpdateZipDigest { get; }

        /// <summary>
        /// This overload carries no digests, so downloads built from it are capped at MaxAssetBytes
        /// and never hash-checked.
        /// </summary>
        internal ReleaseInfo(string tag, Version version, string name, string notes, string releasePageUrl, string? msiUrl, string? updateZipUrl, string source) : this(tag, version, name, notes, releasePageUrl, msiUrl, updateZipUrl, source, null, null)
        {
        }

        internal ReleaseInfo(string tag, Version version, string name, string notes, string releasePageUrl, string? msiUrl, string? updateZipUrl, string source, AssetDigest? msiDigest, AssetDigest? updateZipDigest)
        {
            Tag = tag;
            Version = version;
            Name = name;
            Notes = notes;
            ReleasePageUrl = releasePageUrl;
            MsiUrl = msiUrl;
            UpdateZipUrl = updateZipUrl;
            Source = source;
            MsiDigest = msiDigest;
            UpdateZipDigest = updateZipDigest;
        }
    }

    /// <summary>
    /// One feed fetch, kept small enough to stub.
    /// </summary>
    internal sealed class FeedFetchResult
    {
        public bool Ok { get; set; }
        public int StatusCode { get; set; }
        /// <summary>
        /// Body stays null when Ok is false, whether from an HTTP error status or an oversized
        /// body.
        /// </summary>
        public string? Body { get; set; }
        public string? Error { get; set; }
    }
}
