using System.Collections.Generic;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Structured error data for the recovery prompt, enabling module-level error recovery.
    /// </summary>
    public class StepErrorInfo
    {
        public string WhatWentWrong { get; set; }
        public string WhyItHappened { get; set; }
        /// <summary>
        /// Starts as an empty list, so steps can be added without a null check.
        /// </summary>
        public List<string> FixSteps { get; set; } = new List<string>();
        public string QuickFixLabel { get; set; }
        public bool CanSkip { get; set; }
        /// <summary>
        /// Retry is offered unless a caller sets this false, while skipping stays off unless set
        /// true.
        /// </summary>
        public bool CanRetry { get; set; } = true;
    }
}
