using System.Collections.Generic;

namespace ObteVio {
    /// <summary>
    /// A named collection of frames.
    /// This is the unit of electrical sequencing and zoning.
    /// </summary>
    public class FrameGroup {
        /// <summary>
        /// Human-readable group name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// List of frame handles belonging to this group.
        /// </summary>
        public List<string> FrameHandles { get; set; }

        /// <summary>
        /// AutoCAD color index used for canvas rendering.
        /// Default 0 means no color assigned.
        /// </summary>
        public int ColorIndex { get; set; }

        /// <summary>
        /// Optional DateTime.UtcNow.Ticks set when the group's frame composition last changed.
        /// Zero means no edit-time recorded. Included in <see cref="DeepCopy"/>.
        /// </summary>
        public long LastModifiedTicks { get; set; }

        /// <summary>
        /// Default constructor for serialization.
        /// </summary>
        public FrameGroup() {
            // Color 0 means no color is assigned, unlike the zone classes, which default to 1.
            Name = "";
            FrameHandles = new List<string>();
            ColorIndex = 0;
            LastModifiedTicks = 0;
        }

        /// <summary>
        /// Deep-copies this group so background threads don't race with in-place mutations.
        /// </summary>
        public FrameGroup DeepCopy() {
            // The handle list is copied so that a background reader does not see in-place edits; a
            // null list becomes an empty one.
            return new FrameGroup {
                Name = Name,
                FrameHandles = new List<string>(FrameHandles ?? new List<string>()),
                ColorIndex = ColorIndex,
                LastModifiedTicks = LastModifiedTicks
            };
        }
    }
}
