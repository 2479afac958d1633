/*
 * Internal profiling types: a disposable command scope with a Succeed call, and issue severity
 * levels.
 */
using System;

namespace ObteVio.Performance
{
    internal interface IPerformanceCommandProfileScope : IDisposable
    {
        void Succeed();
    }

    internal enum PerformanceIssueSeverity
    {
        Info,
        Warning,
        High
    }
}
