using System;

namespace ObteVio
{
    /// <summary>
    /// A scoped settings write for import flows: stamps OptimizationFrequency
    /// with the given value and restores the -1 sentinel when disposed, so a
    /// throw inside the scope cannot leave the stamped value behind.
    /// </summary>
    public sealed class SolarEdgeImportSettingsScope : IDisposable
    {
        private readonly ISettings settings;
        private bool disposed;

        private SolarEdgeImportSettingsScope(ISettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Stamps the write. If the stamping save throws, the sentinel is
        /// restored on a best-effort basis and the original exception propagates.
        /// </summary>
        public static SolarEdgeImportSettingsScope Apply(ISettings settings, long frequency)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // The value is set in memory before saving, so on success the store holds the stamped
            // frequency until Dispose.
            settings.OptimizationFrequency = frequency;
            try
            {
                settings.Save();
            }
            catch
            {
                // The failed save may still have persisted the stamped value.
                // Attempt one best-effort rollback with a second try/catch so
                // the original exception keeps propagating.
                settings.OptimizationFrequency = -1L;
                // A failing rollback save is swallowed so it cannot replace the original exception
                // rethrown below.
                try { settings.Save(); } catch { }
                throw;
            }
            return new SolarEdgeImportSettingsScope(settings);
        }

        public void Dispose()
        {
            // Guarded so a double Dispose saves only once; unlike Apply, a failing save here
            // propagates.
            if (disposed) return;
            disposed = true;
            settings.OptimizationFrequency = -1L;
            settings.Save();
        }
    }
}
