/*
 * Holds the settings for an entity pick prompt: message texts, an empty-input flag, and a list of
 * allowed entity types, each paired with an exact-match flag.
 */
namespace ObteVio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using System;
    using System.Collections.Generic;

    public class EntityPickOptions
    {
        public string Message { get; set; }
        public string RejectMessage { get; set; }
        public bool AllowNone { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add entries without creating one first.
        /// </summary>
        public List<AllowedEntityClass> AllowedClasses { get; set; } = new List<AllowedEntityClass>();
    }

    public struct AllowedEntityClass
    {
        public Type Type { get; }
        public bool ExactMatch { get; }

        public AllowedEntityClass(Type type, bool exactMatch)
        {
            Type = type;
            ExactMatch = exactMatch;
        }
    }
}
