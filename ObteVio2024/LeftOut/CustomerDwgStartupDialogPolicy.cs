using ObteVio.Properties;
using Autodesk.AutoCAD.ApplicationServices;
using ApplicationCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;

namespace ObteVio
{
    /// <summary>
    /// Controls the startup proxy warning dialog and undoes the XLOADCTL change made by earlier
    /// versions.
    /// </summary>
    internal static class CustomerDwgStartupDialogPolicy
    {
        public const string ConfigureCommand = "LEAFCUSTOMERDWGWARNINGS";

        private static readonly OncePerSessionLatch AppliedThisSession = new OncePerSessionLatch();

        /// <summary>
        /// One XLOADCTL read per process: never read (let alone write) on the startup path of a
        /// branch with no suppression history (#465).
        /// </summary>
        private static readonly OncePerSessionLatch RestoreAttemptedThisSession = new OncePerSessionLatch();

        public static bool SuppressionEnabled
        {
            get
            {
                try
                {
                    return Settings.Default.SuppressProxyForCustomerDwgs;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Applies user-configured startup suppression at most once per AutoCAD session.
        /// No-ops in headless/tests and when the setting is off.
        /// </summary>
        public static bool ApplyConfiguredStartupSuppression()
        {
            // Runs before the headless and setting checks so the restore is attempted even when
            // suppression is off.
            RestoreXloadctlOnce();

            if (App.IsHeadless || !SuppressionEnabled)
            {
                return false;
            }
            // Sets PROXYNOTICE only once per session; a failed set releases the latch so a later
            // call can retry.
            if (!AppliedThisSession.TryEnter())
            {
                return false;
            }

            bool applied = AcadSystemVariableScope.TrySet("PROXYNOTICE", 0);
            if (applied)
            {
                ShowFirstRunNoticeIfNeeded();
            }
            else
            {
                AppliedThisSession.Release();
            }
            return applied;
        }

        /// <summary>
        /// Restores AutoCAD xref demand loading. XLOADCTL is a machine-wide setting, so any
        /// version of the branch that previously forced it to 0 (#457) must be able to undo
        /// that here. Idempotent and one-shot, behind a persisted marker. Only ever restores
        /// the standard value 2, and only when our own marker proves the branch changed it --
        /// so a workstation that legitimately runs with demand loading off is never touched.
        /// </summary>
        public static void RestoreXloadctlOnce()
        {
            try
            {
                // Once per process: skip even the settings/marker reads for every branch that
                // never forced XLOADCTL (#465).
                if (App.IsHeadless || !RestoreAttemptedThisSession.TryEnter())
                {
                    return;
                }

                bool branchOwnsIt = Settings.Default.SuppressProxyForCustomerDwgs ||
                                    Settings.Default.SuppressProxyForCustomerDwgsNoticeShown;
                // The settings are persisted, so a successful restore happens only once per
                // machine profile, not once per session.
                if (!branchOwnsIt || Settings.Default.XloadctlRestored)
                {
                    return;
                }

                object current = ApplicationCore.GetSystemVariable("XLOADCTL");
                // The value read is passed to the policy so a workstation already at the wanted
                // value is left alone.
                if (!XloadctlRestorePolicy.ShouldRestore(branchOwnsIt, Settings.Default.XloadctlRestored, current))
                {
                    return;
                }

                if (AcadSystemVariableScope.TrySet("XLOADCTL", 2))
                {
                    // The marker is saved only after a successful set, so a failed attempt is
                    // retried in the next session.
                    Settings.Default.XloadctlRestored = true;
                    Settings.Default.Save();
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                        "\nBranch restored AutoCAD xref demand loading (XLOADCTL 2), which an earlier version had turned off.");
                }
            }
            catch
            {
                // XLOADCTL is a convenience restore; never let it break document startup.
            }
        }

        public static void SetSuppressionEnabled(bool enabled)
        {
            Settings.Default.SuppressProxyForCustomerDwgs = enabled;
            Settings.Default.Save();
            // Rearmed so that turning suppression back on applies it again within this session.
            AppliedThisSession.Rearm();

            if (enabled)
            {
                ApplyConfiguredStartupSuppression();
            }
            else
            {
                // Turning suppression off sets PROXYNOTICE back to 1 at once instead of waiting
                // for a restart.
                AcadSystemVariableScope.TrySet("PROXYNOTICE", 1);
            }
        }

        private static void ShowFirstRunNoticeIfNeeded()
        {
            try
            {
                if (Settings.Default.SuppressProxyForCustomerDwgsNoticeShown)
                {
                    return;
                }
                // The shown flag is saved before the notice is displayed, so a failure while
                // showing it never repeats the notice.
                Settings.Default.SuppressProxyForCustomerDwgsNoticeShown = true;
                Settings.Default.Save();

                var outcome = CommandOutcome.Success(
                    "BRANCHSTARTUP",
                    "Customer DWG warnings batched",
                    "Proxy warnings are now batched into the customer-DWG welcome banner. Run LEAFCUSTOMERDWGWARNINGS Off to re-enable AutoCAD dialogs.",
                    null);
                outcome.SuggestedNextCommand = "LEAFCUSTOMERDWGWARNINGS Off";
                CommandOutcomeReporter.ShowAndTrack(outcome);
            }
            catch
            {
                // Non-critical UX notice only.
            }
        }
    }
}
