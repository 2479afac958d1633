namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// The zone a palette step asks the String Sizer to size: the STRINGSIZER command hands these
    /// to the form it opens (StringSizeForm.ZoneName / ZoneModuleCount). Unset (null, 0), the sizer
    /// sizes the whole drawing.
    /// </summary>
    public static class StringSizerHandoff
    {
        public static string PendingZoneName { get; set; }
        public static int PendingZoneModuleCount { get; set; }
    }
}
