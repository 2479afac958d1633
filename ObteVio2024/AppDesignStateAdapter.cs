using ObteVio.Core;

namespace ObteVio
{
    /// <summary>
    /// <see cref="IDesignState"/> backed by the plugin's runtime statics. Color
    /// rotation keeps living in <see cref="App.mColorCtr"/>; the render layer
    /// only reads/writes it through this surface, and nothing resets it per run.
    /// </summary>
    public sealed class AppDesignStateAdapter : IDesignState
    {
        /// <summary>
        /// Nothing is cached here. Every read and write goes straight to App.mColorCtr, so all
        /// adapters share one counter.
        /// </summary>
        public int CurrentColorIndex
        {
            get => App.mColorCtr;
            set => App.mColorCtr = value;
        }
    }
}
