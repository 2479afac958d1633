/*
 * Enums, a struct and two internal interfaces shared across the program, covering user choices,
 * command results, progress rendering, update and payload outcomes, telemetry and geometry
 * classifications. The enums carry no explicit values, so each member's number follows declaration
 * order and the first member is the default.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Cancelled is declared first here and in the other choice enums, so a zero-initialized choice
    /// reads as Cancelled.
    /// </summary>
    public enum AssignModeChoice
    {
        Cancelled,
        Auto,
        Manual
    }

    public enum BalanceFindingSeverity
    {
        Info,
        Warning,
        Critical
    }

    public enum CombinerResizeChoice
    {
        Cancelled,
        KeepCurrent,
        ApplyRecommended,
        ApplyPerBox
    }

    public enum CommandStatus
    {
        Succeeded,
        Failed,
        Partial
    }

    public enum EquipmentTypeChoice
    {
        Cancelled,
        L1Local,
        L2Central
    }

    public enum GradingMode
    {
        Slope,
        Clearance
    }

    public enum HarnessType
    {
        EndOfRow,
        ParallelTrunk,
        Motor
    }

    /// <summary>
    /// NotSet is last, so a zero-initialized HomerunAxis reads as X, not NotSet.
    /// </summary>
    public enum HomerunAxis
    {
        X,
        Y,
        NotSet
    }

    /// <summary>
    /// Disposable renderer for a ProgressSession; Show and Update both receive the session, and
    /// Dispose comes from IDisposable.
    /// </summary>
    internal interface IProgressSessionRenderer : IDisposable
    {
        void Show(ProgressSession session);
        void Update(ProgressSession session);
    }

    internal interface IUpdateLoaderRegistry
    {
        IEnumerable<string> ApplicationKeys();
        string ReadLoader(string key);
        void WriteLoader(string key, string loader);
    }

    public enum LVCS_DataType
    {
        Alpha,
        Numeric,
        Integer,
        DateTime,
        FileSize
    }

    internal enum PayloadOrigin
    {
        Machine,
        User
    }

    internal enum PayloadPublishStatus
    {
        Published,
        AlreadyPresent,
        Failed
    }

    /// <summary>
    /// Mutable struct with public fields: assigning it or reading it from a list yields a copy, so
    /// changing a field of a list element needs the whole value written back.
    /// </summary>
    public struct ProfilePoint
    {
        public double DistanceM;
        public double ElevationM;
        public double DrawingX;
        public double DrawingY;
    }

    internal enum ProgramFilesCopyOutcome
    {
        NotNeeded,
        Succeeded,
        Declined,
        Failed,
        MigrationBlocked
    }

    public enum ProgressRenderTarget
    {
        None,
        BranchDialog,
        AutoCadProgressMeter
    }

    public enum SlopeBucket
    {
        Green,
        Yellow,
        Red
    }

    public enum TelemetryPrivacyMode
    {
        Full,
        Errors,
        Off
    }

    public enum TrackerSlopeViolationType
    {
        Axial,
        CrossAxis,
        RowToRowAngle
    }

    internal enum UpdateAttemptState
    {
        VerifiedZipStaged,
        InstallerLaunched,
        BrowserOpened,
        Cancelled,
        Failed,
        RequiresUserRemoval
    }

    internal enum UpdateLoadState
    {
        UpToDate,
        NewVersionLoaded,
        StagedNotLoaded
    }

    public enum VisualScaleClass
    {
        PhysicalGeometry,
        SymbolBlock,
        LineWidth,
        TextHeight
    }
}
