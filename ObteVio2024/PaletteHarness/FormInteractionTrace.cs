/*
 * Records a scripted walk through a form as an ordered list of FormEvent entries, each with a kind
 * and a readable description. The constructor stamps the open time and adds the Opened event
 * first. The verb methods append events in the order they are called, and Closes stamps the close
 * time and appends the Closed event. Values are kept as their ToString text, and a null value
 * stays null.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.PaletteHarness
{
    public sealed class FormInteractionTrace
    {
        public string FormName { get; set; }
        public string FormClass { get; set; }
        public string FilePath { get; set; }
        public DateTime OpenedUtc { get; set; }
        /// <summary>
        /// This stays at default(DateTime) until Closes is called.
        /// </summary>
        public DateTime ClosedUtc { get; set; }
        public string CloseReason { get; set; }
        /// <summary>
        /// The list is initialized before the constructor body runs, which lets the constructor add
        /// the Opened event.
        /// </summary>
        public List<FormEvent> Events { get; set; } = new List<FormEvent>();

        public FormInteractionTrace(string formName, string formClass, string filePath = null)
        {
            FormName = formName;
            FormClass = formClass;
            FilePath = filePath;
            OpenedUtc = DateTime.UtcNow;
            Events.Add(new FormEvent { Kind = FormEventKind.Opened, Description = $"User opened {formName}" });
        }

        public void Sees(string what, object value = null) =>
            Events.Add(new FormEvent { Kind = FormEventKind.Sees, Description = what, Value = value?.ToString() });
        public void Types(string field, object value) =>
            Events.Add(new FormEvent { Kind = FormEventKind.Types, Description = $"User types into '{field}'", Field = field, Value = value?.ToString() });
        public void Picks(string field, string value) =>
            Events.Add(new FormEvent { Kind = FormEventKind.Picks, Description = $"User picks '{value}' from '{field}'", Field = field, Value = value });
        public void Clicks(string button) =>
            Events.Add(new FormEvent { Kind = FormEventKind.Clicks, Description = $"User clicks '{button}'", Field = button });
        /// <summary>
        /// The duration is formatted to two decimals using the current culture, so 1.5 becomes
        /// "1.50s".
        /// </summary>
        public void Waits(string what, double seconds) =>
            Events.Add(new FormEvent { Kind = FormEventKind.Waits, Description = what, Value = $"{seconds:F2}s" });
        public void Reads(string what, object value) =>
            Events.Add(new FormEvent { Kind = FormEventKind.Reads, Description = what, Value = value?.ToString() });
        public void Notes(string note) =>
            Events.Add(new FormEvent { Kind = FormEventKind.Note, Description = note });
        public void Closes(string reason)
        {
            ClosedUtc = DateTime.UtcNow;
            CloseReason = reason;
            // The reason doubles as the button name, so "OK" produces "User clicks OK".
            Events.Add(new FormEvent { Kind = FormEventKind.Closed, Description = $"User clicks {reason}" });
        }
    }

    /// <summary>
    /// Field holds the field or button name for Types, Picks and Clicks; Value holds the text of
    /// the value, where there is one.
    /// </summary>
    public sealed class FormEvent
    {
        public FormEventKind Kind { get; set; }
        public string Description { get; set; }
        public string Field { get; set; }
        public string Value { get; set; }
    }
}
