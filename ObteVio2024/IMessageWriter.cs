namespace ObteVio
{
    /// <summary>
    /// Message output used in place of direct editor messages.
    /// NullMessageWriter is the headless no-op.
    /// </summary>
    public interface IMessageWriter
    {
        void WriteMessage(string message);
        void WriteMessage(string format, params object[] args);
    }

    public sealed class NullMessageWriter : IMessageWriter
    {
        /// <summary>
        /// A shared instance is enough because the writer holds no state and discards every
        /// message.
        /// </summary>
        public static readonly NullMessageWriter Instance = new NullMessageWriter();
        public void WriteMessage(string message) { }
        public void WriteMessage(string format, params object[] args) { }
    }
}
