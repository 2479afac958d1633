/*
 * Wraps an AutoLISP expression so its result, or its error text, is written to a file that the C#
 * side polls. A new instance is needed per evaluation: call Wrap, have the returned code
 * evaluated, then call ReadCompletedAsync.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ObteVio.TestHost
{
    /// <summary>Process/version-scoped LispDone.txt replacement.</summary>
    internal sealed class LispOperationResult
    {
        /// <summary>
        /// The directory is created if absent. For version "24" and process 1234, the result file
        /// is lisp-result-24-1234-&lt;32 hex digits&gt;.txt.
        /// </summary>
        internal LispOperationResult(string directory, string version, int processId)
        {
            if (processId <= 0)
                throw new ArgumentOutOfRangeException("processId");
            OperationId = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(directory);
            var stem = "lisp-result-" + version + "-" + processId + "-" + OperationId;
            PendingPath = Path.Combine(directory, stem + ".pending");
            ResultPath = Path.Combine(directory, stem + ".txt");
        }

        internal string OperationId { get; }
        internal string PendingPath { get; }
        internal string ResultPath { get; }

        internal string Wrap(string expression)
        {
            if (string.IsNullOrEmpty(expression))
                throw new ArgumentException("lisp_eval: 'expr' is required", nameof(expression));
            // Backslashes would act as escapes inside a LISP string literal, so paths use forward
            // slashes.
            var pending = PendingPath.Replace("\\", "/");
            var final = ResultPath.Replace("\\", "/");
            // The expression is inserted verbatim and run under vl-catch-all-apply, so an error
            // becomes an "ERROR:" line. The file is closed before being renamed, so the .txt path
            // never holds a partial write.
            return "((lambda (/ __bt_result __bt_f) "
                + "(setq __bt_result (vl-catch-all-apply (function (lambda () " + expression + ")))) "
                + "(setq __bt_f (open \"" + pending + "\" \"w\")) "
                + "(if __bt_f (progn "
                + "(if (vl-catch-all-error-p __bt_result) (write-line (strcat \"ERROR:\" (vl-catch-all-error-message __bt_result)) __bt_f) "
                + "(write-line (vl-princ-to-string __bt_result) __bt_f)) "
                + "(close __bt_f) (vl-file-rename \"" + pending + "\" \"" + final + "\"))) "
                + "(princ)))";
        }

        internal async Task<string> ReadCompletedAsync(int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // A read that hits an IOException, such as a file still locked, is retried on the
                // next 20 ms poll. Trailing CR/LF from write-line is trimmed, and null means the
                // timeout elapsed.
                if (File.Exists(ResultPath))
                {
                    try { return File.ReadAllText(ResultPath).TrimEnd('\r', '\n'); }
                    catch (IOException) { }
                }
                await Task.Delay(20).ConfigureAwait(false);
            }
            return null;
        }
    }
}
