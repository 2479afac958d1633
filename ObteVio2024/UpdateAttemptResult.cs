using System;
using System.ComponentModel;

namespace ObteVio
{
    /// <summary>
    /// Outcome of a self-update attempt: a <see cref="State"/> and a user-facing
    /// <see cref="Message"/>. Only <see cref="UpdateAttemptState.VerifiedZipStaged"/>
    /// stages a new build; installer and browser paths report that nothing was
    /// confirmed this session.
    /// </summary>
    internal sealed class UpdateAttemptResult
    {
        public UpdateAttemptState State { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// The constructor is private, so results only come from the factory methods below and
        /// their messages stay fixed.
        /// </summary>
        private UpdateAttemptResult(UpdateAttemptState state, string message)
        {
            State = state;
            Message = message;
        }

        public static UpdateAttemptResult Cancelled()
        {
            return new UpdateAttemptResult(UpdateAttemptState.Cancelled, "Update cancelled.");
        }

        public static UpdateAttemptResult Failed(string reason)
        {
            return new UpdateAttemptResult(UpdateAttemptState.Failed, "Update failed: " + reason);
        }

        // Cancellation (OperationCanceledException, or a Win32 1223 from the
        // installer/browser handoff) maps to Cancelled; every other exception
        // becomes Failed.
        private static UpdateAttemptResult Run(Func<UpdateAttemptResult> attempt)
        {
            try
            {
                return attempt();
            }
            catch (OperationCanceledException)
            {
                return Cancelled();
            }
            catch (Win32Exception ex)
            {
                // Native error 1223 is the Windows code for an operation the user cancelled, such
                // as declining the elevation prompt. Any other Win32 error is treated as a
                // failure.
                return ex.NativeErrorCode == 1223 ? Cancelled() : Failed(ex.Message);
            }
            catch (Exception ex)
            {
                return Failed(ex.Message);
            }
        }

        /// <summary>
        /// Verified-ZIP path. Runs <paramref name="verifiedApply"/> and then
        /// <paramref name="requiredCompletion"/>, and reports VerifiedZipStaged; any
        /// exception from either action maps to Cancelled or Failed instead of escaping.
        /// </summary>
        public static UpdateAttemptResult StageZip(Action verifiedApply, Action requiredCompletion)
        {
            return Run(() =>
            {
                // The order matters: if verifiedApply throws, requiredCompletion never runs and
                // nothing is reported as staged.
                verifiedApply();
                requiredCompletion();
                return new UpdateAttemptResult(UpdateAttemptState.VerifiedZipStaged,
                    "Verified update staged. Restart AutoCAD to load it; the loaded version is not yet confirmed.");
            });
        }

        /// <summary>
        /// Installer handoff. The publisher check always runs before the launch. A launch that
        /// returns false is a Failed result, not Cancelled. Never claims the install succeeded.
        /// </summary>
        public static UpdateAttemptResult LaunchInstaller(Action verifyPublisher, Func<bool> launch)
        {
            return Run(() =>
            {
                // If the publisher check throws, launch is never called, and the exception becomes
                // Failed or Cancelled.
                verifyPublisher();
                if (!launch())
                {
                    return Failed("Installer did not start.");
                }
                return new UpdateAttemptResult(UpdateAttemptState.InstallerLaunched,
                    "Installer launched. Installation is not confirmed. Restart AutoCAD after it finishes.");
            });
        }

        public static UpdateAttemptResult OpenBrowser(string url, Func<bool> launch)
        {
            // Checked outside Run, so a missing URL fails without ever calling launch.
            if (string.IsNullOrWhiteSpace(url))
            {
                return Failed("No download URL available.");
            }
            return Run(() =>
            {
                return launch()
                    ? new UpdateAttemptResult(UpdateAttemptState.BrowserOpened,
                        "Opened download page in your browser. Installation is not confirmed.")
                    : Failed("Browser did not start.");
            });
        }

        /// <summary>
        /// Only the two versions are compared; pendingVersion is not used. Equal versions mean no
        /// update.
        /// </summary>
        public static bool IsUpdateAvailable(Version runningVersion, Version candidate, string pendingVersion)
        {
            return candidate > runningVersion;
        }

        /// <summary>
        /// Records <paramref name="selectedVersion"/> through <paramref name="store"/> only when
        /// the attempt reports <see cref="UpdateAttemptState.RequiresUserRemoval"/>; every other
        /// outcome records nothing.
        /// </summary>
        public static void StoreAdvisory(UpdateAttemptResult result, string selectedVersion, Action<string> store)
        {
            // A null result records nothing rather than throwing.
            if (result != null && result.State == UpdateAttemptState.RequiresUserRemoval)
            {
                store(selectedVersion);
            }
        }
    }
}
