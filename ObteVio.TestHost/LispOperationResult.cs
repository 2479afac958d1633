/*
 * Returns a Lisp expression's result to .NET through a file. The constructor picks unique pending
 * and result paths. Wrap embeds the expression in Lisp that evaluates it and writes its printed
 * value, or "ERROR:" plus the message, to the pending file. That Lisp then renames the pending
 * file to the result path, so the result name only appears after the file is closed.
 * ReadCompletedAsync polls for that name, so the wrapped text must be evaluated while polling
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ObteVio.TestHost
{
    internal sealed class LispOperationResult
    {
        internal string OperationId { get; }
        internal string PendingPath { get; }
        internal string ResultPath { get; }

        internal LispOperationResult(string directory, string version, int processId)
        {
            if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));

            // The "N" format gives 32 hex digits with no dashes, which keeps file names unique per
            // call.
            OperationId = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(directory);
            // For example, version "24" and process 1234 give "lisp-result-24-1234-" followed by
            // the id.
            string stem = "lisp-result-" + version + "-" + processId.ToString() + "-" + OperationId;
            PendingPath = Path.Combine(directory, stem + ".pending");
            ResultPath = Path.Combine(directory, stem + ".txt");
        }

        internal string Wrap(string expression)
        {
            if (string.IsNullOrEmpty(expression)) throw new ArgumentException("lisp_eval: 'expr' is required", nameof(expression));

            // Forward slashes avoid backslash escape sequences inside the Lisp string literals.
            string pending = PendingPath.Replace("\\", "/");
            string results = ResultPath.Replace("\\", "/");
            // The names after "/" are lambda locals, so __bt_result and __bt_f do not leak into
            // the global Lisp namespace. vl-catch-all-apply turns a failing expression into an
            // error object instead of aborting, and the final (princ) suppresses echoing a return
            // value.
            return "((lambda (/ __bt_result __bt_f) " +
                "(setq __bt_result (vl-catch-all-apply (function (lambda () " + expression + ")))) " +
                "(setq __bt_f (open \"" + pending + "\" \"w\")) " +
                "(if __bt_f (progn " +
                "(if (vl-catch-all-error-p __bt_result) " +
                "(write-line (strcat \"ERROR:\" (vl-catch-all-error-message __bt_result)) __bt_f) " +
                "(write-line (vl-princ-to-string __bt_result) __bt_f)) " +
                "(close __bt_f) " +
                "(vl-file-rename \"" + pending + "\" \"" + results + "\"))) " +
                "(princ)))";
        }

        internal async Task<string> ReadCompletedAsync(int timeoutMs)
        {
            var elapsed = System.Diagnostics.Stopwatch.StartNew();
            while (elapsed.ElapsedMilliseconds < timeoutMs)
            {
                if (File.Exists(ResultPath))
                {
                    // The trim strips the newline that write-line adds. An IOException is
                    // swallowed and the read is retried after the next delay.
                    try { return File.ReadAllText(ResultPath).TrimEnd('\r', '\n'); }
                    catch (IOException) { }
                }

                await Task.Delay(20).ConfigureAwait(false);
            }

            // Null means a timeout. With timeoutMs of zero or less, the loop never runs.
            return null;
        }
    }
}
