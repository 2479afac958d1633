using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Method-only accessor for software data: the home-run cable pool and
    /// the parameters word map with its audit UID and inverted word map.
    /// </summary>
    public interface ISoftwareData
    {
        // ── CablePool — method-only table read ──
        string GetHomeRunCablePoolText();
        /// <summary>
        /// Gives the same cable pool as the text method, as a list.
        /// </summary>
        List<string> GetHomeRunCablePoolList();

        // ── Parameters WordMap and its two companion lists ──
        Dictionary<string, string> GetParamsWordMap();
        /// <summary>
        /// Companion to the word map, alongside the inverted word map below.
        /// </summary>
        List<string> GetAuditUid();
        List<string> GetInvertedWordMap();
    }
}
