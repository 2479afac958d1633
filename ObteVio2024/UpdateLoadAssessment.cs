using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Decisions about a pending or failed update, kept free of AutoCAD and WinForms so
    /// they are unit-testable.
    /// </summary>
    internal static class UpdateLoadAssessment
    {
        public const string LoaderPreRestartMessage =
            "Verified update downloaded for your Windows account. When AutoCAD restarts it may "
            + "ask once whether to load files signed by Leaf Automation; choose Always Load. "
            + "If you choose Do Not Load, AutoCAD keeps running the current version from Program Files.";

        /// <summary>
        /// The MigrationBlocked case: the new version is downloaded, but an older
        /// installation for the named AutoCAD year(s) still loads the previous copy.
        /// Points the operator at a one-time IT install.
        /// </summary>
        public static string BlockedMigrationMessage(Version staged,
            System.Collections.Generic.IEnumerable<int> missingYears)
        {
            var years = new System.Collections.Generic.List<int>(
                new System.Collections.Generic.SortedSet<int>(missingYears))
                    .ConvertAll(year => year.ToString(CultureInfo.InvariantCulture));
            // With three years this yields "2022, 2023 and 2024"; with one year it is just that
            // year.
            string yearList = years.Count < 2
                ? string.Join("", years)
                : string.Join(", ", years.GetRange(0, years.Count - 1)) + " and " + years[years.Count - 1];
            return "Leaf Automation " + staged
                + " is downloaded, but it cannot take effect yet: the Leaf Automation "
                + "installation for AutoCAD " + yearList + " is older and still loads the "
                + "previous copy. Ask your IT team to install Leaf Automation " + staged
                + " once, then updates will load without administrator rights.";
        }

        /// <summary>
        /// The notice for a staged version whose load request was declined, taken from the
        /// loader's last-load marker. Null unless the marker proves exactly that decline
        /// for the staged version.
        /// </summary>
        public static string LoaderNotice(Version running, string lastLoadText,
            string stagedVersionText)
        {
            // Any failure or uncertainty yields no notice; never throw out of startup.
            try
            {
                // The 4096 limit is in UTF-8 bytes, not chars.
                if (running is null || string.IsNullOrEmpty(lastLoadText)
                    || Encoding.UTF8.GetByteCount(lastLoadText) > 4096)
                {
                    return null;
                }
                PayloadJsonObject marker = PayloadJson.Parse(lastLoadText);
                if (PayloadVerifier.StringValue(marker["schema"])
                        != "leaf.plugin-last-load.v1"
                    || PayloadVerifier.StringValue(marker["origin"])
                        != "User"
                    || PayloadVerifier.StringValue(marker["outcome"])
                        != "Declined"
                    || marker["year"]?.Value is not long managementYear
                    || managementYear < 2018
                    || managementYear > 2026
                    || !PayloadVerifier.TryVersion(
                        PayloadVerifier.StringValue(marker["chosen_version"]),
                        out Version chosenVersion)
                    || !PayloadVerifier.TryVersion(stagedVersionText, out Version staged)
                    || chosenVersion != staged
                    || chosenVersion <= running
                    || !DateTime.TryParseExact(
                        PayloadVerifier.StringValue(marker["at_utc"]),
                        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out DateTime loaderInvocationUtc))
                {
                    return null;
                }
                return "Leaf Automation " + staged + " is downloaded, but AutoCAD is running "
                    + running + " because the request to load files signed by Leaf Automation "
                    + "was declined. Restart AutoCAD and choose Always Load, or ask your IT team "
                    + "to install " + staged + ".";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A committed outcome of the PREVIOUS run, told at startup when the staged version
        /// is newer than the one that is running.
        /// </summary>
        public static string StartupNotice(Version running, string recordText)
        {
            try
            {
                // The record is parsed twice; both calls see the same text, so the results agree.
                return Assess(running, UpdateOutcomeRecord.TryParse(recordText))
                       == UpdateLoadState.StagedNotLoaded
                    ? StagedNotLoadedMessage(running, UpdateOutcomeRecord.TryParse(recordText))
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Classify the failure of the elevated Program Files copy: a declined elevation
        /// prompt (ERROR_CANCELLED, 1223) is Declined; anything else is Failed.
        /// </summary>
        public static ProgramFilesCopyOutcome ClassifyElevationFailure(Exception ex)
        {
            // Only this native code counts as a user decline; any other exception, including a
            // Win32Exception with another code, is Failed.
            return ex is Win32Exception w && w.NativeErrorCode == 1223
                ? ProgramFilesCopyOutcome.Declined
                : ProgramFilesCopyOutcome.Failed;
        }

        public static UpdateLoadState Assess(Version running, UpdateOutcomeRecord record)
        {
            // A record with no parseable version or one older than running means nothing is
            // pending.
            if (record == null || record.StagedVersion == null
                || record.StagedVersion < running)
            {
                return UpdateLoadState.UpToDate;
            }
            // Equal versions mean the staged update is the running one; only a newer staged
            // version is reported as not loaded.
            return record.StagedVersion == running
                ? UpdateLoadState.NewVersionLoaded
                : UpdateLoadState.StagedNotLoaded;
        }

        public static string StagedNotLoadedMessage(Version running, UpdateOutcomeRecord record)
        {
            // A blocked migration names the AutoCAD years that need an IT install;
            // restarting or retrying will not fix it.
            if (record.ProgramFilesCopy == ProgramFilesCopyOutcome.MigrationBlocked
                && record.MissingYears != null && record.MissingYears.Length > 0)
            {
                return BlockedMigrationMessage(record.StagedVersion, record.MissingYears);
            }
            string prefix = "Leaf Automation " + record.StagedVersion
                + " is downloaded, but AutoCAD is still running " + running;
            if (record.ProgramFilesCopy == ProgramFilesCopyOutcome.Declined)
            {
                return prefix + " because the administrator prompt was declined. Run LEAFUPDATE and "
                    + "choose Update Now to try again and approve the prompt, or ask your IT team "
                    + "to install " + record.StagedVersion + ".";
            }
            if (record.ProgramFilesCopy == ProgramFilesCopyOutcome.Failed)
            {
                return prefix + " because the copy into Program Files failed. Run LEAFUPDATE to try "
                    + "again, or ask your IT team to install " + record.StagedVersion + ".";
            }
            return prefix + ". Run LEAFUPDATE to try again, or ask your IT team to install "
                + record.StagedVersion + ".";
        }

        public static string PreRestartMessage(bool programFilesNeedsElevation)
        {
            return programFilesNeedsElevation
                ? "Verified update downloaded. When AutoCAD restarts, Windows asks for administrator "
                    + "approval to finish it. If you decline, AutoCAD keeps running the current version."
                : "Verified update staged. Restart AutoCAD to load it; the loaded version is not yet confirmed.";
        }
    }
}
