using System.Collections.Generic;

namespace ObteVio.Demo
{
    /// <summary>
    /// Represents the current state of a demo session.
    /// </summary>
    public class DemoState
    {
        /// <summary>Gets or sets the currently selected demo track.</summary>
        public DemoTrack Track { get; set; }

        /// <summary>Gets or sets the current step number within the track.</summary>
        public int StepNumber { get; set; } = 1;

        /// <summary>Gets or sets whether an error is being displayed to the user.</summary>
        public bool InErrorState { get; set; }

        /// <summary>Gets or sets whether the user is currently viewing troubleshooting content.</summary>
        public bool InTroubleshootState { get; set; }

        /// <summary>Gets or sets the last error message (if any).</summary>
        public string LastError { get; set; } = string.Empty;

        /// <summary>Gets or sets track-specific data stored between steps.</summary>
        public Dictionary<string, object> TrackData { get; set; } = new Dictionary<string, object>();

        /// <summary>Gets or sets whether the demo has been initialized for this drawing.</summary>
        public bool IsActive { get; set; }

        /// <summary>Gets or sets the number of panel groups created during the demo.</summary>
        public int NumPanelGroups { get; set; }

        /// <summary>Gets or sets the number of strings created during the demo.</summary>
        public int NumStringsAdded { get; set; }

        /// <summary>Gets or sets whether the demo form should suppress reshowing after an action.</summary>
        public bool SuppressFormReshow { get; set; }

        /// <summary>Resets the demo state to initial values.</summary>
        public void Reset()
        {
            // TrackData is cleared in place rather than replaced, so anyone holding the dictionary
            // sees it empty.
            Track = DemoTrack.None;
            StepNumber = 1;
            InErrorState = false;
            InTroubleshootState = false;
            LastError = string.Empty;
            TrackData.Clear();
            NumPanelGroups = 0;
            NumStringsAdded = 0;
            IsActive = false;
            SuppressFormReshow = false;
        }

        /// <summary>
        /// Serializes the current state for persistence.
        /// </summary>
        public void Save()
        {
            // Only these four fields are persisted. LastError, TrackData, the counters, IsActive
            // and SuppressFormReshow exist only in memory.
            Properties.Settings.Default.DemoTrack = (int)Track;
            Properties.Settings.Default.DemoStepNumber = StepNumber;
            Properties.Settings.Default.DemoInErrorState = InErrorState;
            Properties.Settings.Default.DemoInTroubleshootState = InTroubleshootState;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Deserializes state from persistence.
        /// </summary>
        public void Load()
        {
            // The stored integer is cast without any check, so a value that isn't a defined track
            // reaches CreateTrack and throws an ArgumentException there.
            Track = (DemoTrack)Properties.Settings.Default.DemoTrack;
            StepNumber = Properties.Settings.Default.DemoStepNumber;
            InErrorState = Properties.Settings.Default.DemoInErrorState;
            InTroubleshootState = Properties.Settings.Default.DemoInTroubleshootState;
            // IsActive is derived from the track here, so a completed demo reloads as active until
            // ResumeDemo resets it.
            IsActive = Track != DemoTrack.None;
        }
    }

    /// <summary>
    /// Represents a recommended drawing for demo testing.
    /// </summary>
    public class DemoDrawingInfo
    {
        /// <summary>Gets or sets the filename of the drawing.</summary>
        public string FileName { get; set; } = null!;

        /// <summary>Gets or sets the display name shown in the UI.</summary>
        public string DisplayName { get; set; } = null!;

        /// <summary>Gets or sets whether this is an embedded resource.</summary>
        public bool IsBuiltIn { get; set; }

        /// <summary>Gets or sets the description of what the drawing contains.</summary>
        public string Description { get; set; } = null!;

        /// <summary>Gets or sets the expected number of panels.</summary>
        public int ExpectedPanelCount { get; set; }

        /// <summary>Gets or sets the expected number of panel groups.</summary>
        public int ExpectedGroupCount { get; set; }

        /// <summary>Gets or sets whether this drawing requires an additional file (CSV, etc).</summary>
        public bool RequiresAdditionalFile { get; set; }

        /// <summary>Gets or sets the type of additional file needed.</summary>
        public string? AdditionalFileType { get; set; }
    }
}
