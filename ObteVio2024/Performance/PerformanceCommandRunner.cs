/*
 * Combines command timing with the optional bulk drawing scope behind one IDisposable, for a using
 * block around a command. The profiler scope is always created; the bulk scope is added only when
 * bulk mode is on and a document is present.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio.Performance
{
    internal static class PerformanceCommandRunner
    {
        public static IDisposable Begin(string commandName, bool bulkDrawingMode = true, bool regenOnDispose = true)
        {
            // The active document may be null, in which case only the profiler scope is created.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            return Begin(commandName, doc, bulkDrawingMode, regenOnDispose);
        }

        public static IDisposable Begin(
            string commandName,
            Document doc,
            bool bulkDrawingMode = true,
            bool regenOnDispose = true)
        {
            var scopes = new List<IDisposable>();
            scopes.Add(PerformanceCommandProfiler.Measure(commandName, doc, bulkDrawingMode));
            if (bulkDrawingMode && doc != null)
                scopes.Add(DrawingPerformanceOptimizer.BulkScope(doc, regenOnDispose));

            return new CompositeDisposable(scopes);
        }

        private sealed class CompositeDisposable : IDisposable
        {
            private readonly List<IDisposable> _scopes;
            private bool _disposed;

            public CompositeDisposable(List<IDisposable> scopes)
            {
                _scopes = scopes ?? new List<IDisposable>();
            }

            public void Dispose()
            {
                if (_disposed)
                    return;

                _disposed = true;
                // Disposes in reverse order, so the bulk scope ends before the profiler stops its
                // stopwatch and its closing work counts toward the measured time. Each Dispose is
                // isolated so that one failure does not stop the rest.
                for (int i = _scopes.Count - 1; i >= 0; i--)
                {
                    try { _scopes[i]?.Dispose(); } catch { }
                }
            }
        }
    }
}
