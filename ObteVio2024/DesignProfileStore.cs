using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Serialized form of all design profiles stored in a drawing.
    /// </summary>
    internal class DesignProfileStore
    {
        public string ActivePrefix { get; set; }
        /// <summary>
        /// SaveToDrawing always writes 1 here, and LoadFromDrawing does not read it.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<DesignProfile> Profiles { get; set; } = new List<DesignProfile>();
    }
}
