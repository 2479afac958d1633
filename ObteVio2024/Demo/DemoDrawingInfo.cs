/*
 * Describes a demo drawing: its file and display names, whether it is built in, a description,
 * expected panel and group counts, and any extra file it needs.
 */
namespace ObteVio.Demo
{
    public class DemoDrawingInfo
    {
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public bool IsBuiltIn { get; set; }
        public string Description { get; set; }
        public int ExpectedPanelCount { get; set; }
        public int ExpectedGroupCount { get; set; }
        public bool RequiresAdditionalFile { get; set; }
        public string AdditionalFileType { get; set; }
    }
}
