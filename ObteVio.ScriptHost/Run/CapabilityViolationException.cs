using System;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>Raised when tool code crosses a declared or ambient capability boundary.</summary>
    public sealed class CapabilityViolationException : Exception
    {
        /// <summary>
        /// The gate latches these violations separately, so catching this exception does not clear
        /// the failure.
        /// </summary>
        public CapabilityViolationException(string message) : base(message) { }
    }
}
