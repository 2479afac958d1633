using System;
using System.Net.Http;
using Autodesk.AutoCAD.EditorInput;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json.Linq;
using System.IO;

namespace ObteVio
{
    /// <summary>An owning read handle proves the selected asset matched before an updater can use it.</summary>
    internal sealed class VerifiedDownload : IDisposable
    {
        private FileStream? _hold;

        internal VerifiedDownload(string path, FileStream hold)
        {
            Path = path;
            _hold = hold;
        }

        public string Path { get; }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent and safe if it is called from two threads.
            var hold = Interlocked.Exchange(ref _hold, null);
            hold?.Dispose();
        }
    }
    /// <summary>
    /// Dedicated, fresh child of the user's temporary directory for one update attempt.
    /// </summary>
    internal static class UpdateAttemptDirectory
    {
        public static string Create() => Create(Path.GetTempPath());

        public static string Create(string root)
        {
            var path = Path.Combine(
                root, "LeafUpdate-" + Guid.NewGuid().ToString("N"));
            // The GUID name makes a collision very unlikely; if one happens the call fails rather
            // than reusing a directory someone else may control.
            if (Directory.Exists(path) || File.Exists(path))
                throw new IOException("The update attempt directory already exists.");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
