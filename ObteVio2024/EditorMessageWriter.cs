using System.Globalization;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio
{
    /// <summary>
    /// IMessageWriter that writes to an AutoCAD editor's command line.
    /// </summary>
    public sealed class EditorMessageWriter : IMessageWriter
    {
        private readonly Editor mEditor;

        public EditorMessageWriter(Editor editor)
        {
            mEditor = editor;
        }

        public void WriteMessage(string message)
        {
            mEditor?.WriteMessage(message ?? "");
        }

        /// <summary>
        /// Formats with the current culture, as the editor's own formatted WriteMessage does.
        /// </summary>
        public void WriteMessage(string format, params object[] args)
        {
            if (args == null || args.Length == 0) WriteMessage(format);
            else WriteMessage(string.Format(CultureInfo.CurrentCulture, format ?? "", args));
        }
    }
}
