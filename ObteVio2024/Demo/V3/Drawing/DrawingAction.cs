/*
 * Builds plain data records for drawing operations (zoom, flash, save or restore a view, or a
 * nested sequence) that the host later resolves against the live drawing. Each static factory sets
 * only the fields its action type reads and leaves the rest at their defaults or null.
 */
using System.Collections.Generic;

namespace ObteVio.Demo.V3.Drawing
{
    /// <summary>
    /// Describes a pure-data drawing operation a step wants the host to run.
    /// No AutoCAD types — the host resolves actions against the live Database.
    /// </summary>
    public class DrawingAction
    {
        public DrawingActionType Type { get; set; }
        public string LayerName { get; set; }
        public string EntityHandle { get; set; }
        public double ZoomMargin { get; set; } = 0.15;
        public int FlashCount { get; set; } = 3;
        public string ViewName { get; set; }
        /// <summary>
        /// Among the factories, only Sequence fills this, so consumers must check Type before
        /// walking it.
        /// </summary>
        public List<DrawingAction> Children { get; set; }

        public static DrawingAction ZoomTo(string layerName, double margin = 0.15) =>
            new DrawingAction { Type = DrawingActionType.ZoomToLayer, LayerName = layerName, ZoomMargin = margin };

        public static DrawingAction Flash(string layerName, int count = 3) =>
            new DrawingAction { Type = DrawingActionType.FlashLayer, LayerName = layerName, FlashCount = count };

        public static DrawingAction Extents() =>
            new DrawingAction { Type = DrawingActionType.ZoomExtents };

        public static DrawingAction Save(string viewName) =>
            new DrawingAction { Type = DrawingActionType.SaveView, ViewName = viewName };

        public static DrawingAction Restore(string viewName) =>
            new DrawingAction { Type = DrawingActionType.RestoreView, ViewName = viewName };

        /// <summary>
        /// The params array is copied into a new list, so later edits to the caller's array leave
        /// Children unchanged. Calling with no arguments gives an empty list, not null.
        /// </summary>
        public static DrawingAction Sequence(params DrawingAction[] actions) =>
            new DrawingAction { Type = DrawingActionType.Composite, Children = new List<DrawingAction>(actions) };
    }
}
