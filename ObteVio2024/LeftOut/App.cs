/*
 * Acts as the AutoCAD extension entry point for the plugin. AutoCAD calls Initialize on load and
 * Terminate on unload, and the static constructor runs before either to restore the saved inverter
 * dictionary, except under accoreconsole. Initialize wires up assembly resolution, exception
 * reporting and a command gate, then runs each optional startup step in isolation so one failure
 * does not stop the rest. The database steps copy bundled SQLite files into the per-user local
 * data folder, patch in seed rows, and publish connection strings through static fields that other
 * code reads. Ribbon, menu, setup wizard and update check wait for AutoCAD's first idle events,
 * and Terminate unhooks handlers and writes the inverter dictionary back to settings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Reflection;
using System.Runtime.InteropServices;
using Test1.Telemetry;
using System.Data.SQLite;
using System.Net;
using System.Diagnostics;
using System.IO.Compression;
using System.Xml;
using ObteVio.AutoCadWebBridge;
using ObteVio.Pvcase;
using Newtonsoft.Json;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using System.Text;
namespace ObteVio
{
    /// <summary>
    /// Nearly all state here is static, so command classes, forms and event handlers can reach it
    /// without an App instance. Only the menu flag and the instance-bound init helpers use the
    /// object AutoCAD creates.
    /// </summary>
    public class App : IExtensionApplication
    {
        //Unit Block variables
        public static double gBigDistance = 1000000000000;
        /// <summary>
        /// The readonly instance pair feeds the database path builders, and the const pair feeds
        /// HardwareDataDirectory. Both pairs hold the same text, and they must stay equal or the
        /// two routes would point at different folders.
        /// </summary>
        public readonly string APP_DATA_COMPANY_NAME = "QuavaVik";
        public readonly string APP_DATA_PRODUCT_NAME = "BranchPlugin";
        public const string APP_DATA_COMPANY = "QuavaVik";
        public const string APP_DATA_PRODUCT = "BranchPlugin";

        /// <summary>
        /// Data folder for hardware SQLite DBs and local settings.
        /// Always resolves under %LOCALAPPDATA%\LEAFAutomation\BranchPlugin.
        /// </summary>
        public static string HardwareDataDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                APP_DATA_COMPANY,
                APP_DATA_PRODUCT);


        /// <summary>
        /// Shared tolerance for point and vector equality. Points closer than 0.01 drawing units
        /// compare equal, so callers that compare geometry with this tolerance treat tiny drift as
        /// the same location.
        /// </summary>
        public static Tolerance gPrecisionDistanceTolerance =
            new Tolerance(0.01 /* Equal Point Tolerance */, 0.01 /* Equal Vector Tolerance */);

        /// <summary>
        /// Null until Initialize creates it (only when the gate is enabled) or until
        /// TryGetDocumentEvents creates it lazily. That method also retries creation when an
        /// earlier attempt threw.
        /// </summary>
        public static DocumentEventHandler gDocumentEventHandler = null;
        // Stored as object; typed via the Get*/Set* accessors below.
        private static object _gStringHomerunExportForm = null;
        private static object _gInverterBalancingForm = null;

        // Catches TargetInvocationExceptions leaking out of reflective
        // dispatch and prints the INNER exception to the command line.
        // Without this, the surface error is just "Exception has been thrown
        // by the target of an invocation" with no stack hint.
        private static bool _targetInvocationDiagnosticsInstalled = false;
        /// <summary>
        /// One lock guards both the installed flag and the dedupe set below, because the
        /// first-chance handler can run on any thread.
        /// </summary>
        private static readonly object _targetInvocationDiagnosticsLock = new object();
        /// <summary>
        /// Keys take the form "full type name|message". Ordinal comparison means messages that
        /// differ only in case count as distinct entries.
        /// </summary>
        private static readonly HashSet<string> _reportedTargetInvocationDiagnostics =
            new HashSet<string>(StringComparer.Ordinal);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static StringHomerunExportForm GetStringHomerunExportForm()
        {
            // The as-cast returns null both when nothing is stored and when the stored object is
            // of another type, so callers must null-check before using the form.
            return _gStringHomerunExportForm as StringHomerunExportForm;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetStringHomerunExportForm(StringHomerunExportForm value)
        {
            // Passing null clears the slot, after which the getter returns null.
            _gStringHomerunExportForm = value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static InverterBalancingForm GetInverterBalancingForm()
        {
            return _gInverterBalancingForm as InverterBalancingForm;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetInverterBalancingForm(InverterBalancingForm value)
        {
            _gInverterBalancingForm = value;
        }

        //UI state variables
        public static List<Inverter> gInverterList = new List<Inverter>();
        /// <summary>
        /// Both inverter lists start empty rather than null, so readers can enumerate them before
        /// anything fills them.
        /// </summary>
        public static List<Inverter> gL2CollectorList = new List<Inverter>();
        /// <summary>
        /// Unlike the lists above, the two cable dictionaries start null and stay null until other
        /// code assigns them, so readers must null-check.
        /// </summary>
        public static Dictionary<string, List<Cable>> gCableDictionary = null;
        public static Dictionary<string, List<Cable>> gTagDictionary = null;


        //Black Box static variables  
        public static int mColorCtr = 1;
        // Inverter API data keyed by MPN.
        // Stored in an object-typed field + Get/Set[NoInlining] accessor pair,
        // matching the pattern used for _gStringHomerunExportForm and
        // _gInverterBalancingForm above.
        private static object _inveterDictBacking = null;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Dictionary<string, StringSizeForm.InverterData> GetInveterDict()
        {
            // In a normal AutoCAD session this is non-null after the static constructor, because
            // InitInverterDict stores an empty dictionary first. Under accoreconsole that step is
            // skipped, so this returns null.
            return _inveterDictBacking as Dictionary<string, StringSizeForm.InverterData>;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetInveterDict(Dictionary<string, StringSizeForm.InverterData> value)
        {
            // Terminate serializes whatever is stored here. Storing null makes the saved setting
            // the JSON text null, which InitStaticSettings turns back into an empty dictionary on
            // the next start.
            _inveterDictBacking = value;
        }

        /// <summary>
        /// Set by InitializeInverterDatabase to "Data Source=" plus the chosen file path. It stays
        /// null in headless runs and when that step throws before reaching the assignment.
        /// </summary>
        public static string inverterDbConnectionString = null;

        /// <summary>
        /// Connection string for the PRIMARY panel database
        /// (pv_modules_2026.db when present, otherwise pv_modules.db).
        /// </summary>
        public static string panelDbConnectionString = null;

        /// <summary>
        /// Connection string for the LEGACY panel database (pv_modules.db).
        /// Null when the legacy DB is missing or is itself the primary DB.
        /// </summary>
        public static string legacyPanelDbConnectionString = null;

        /// <summary>
        /// Connection string for optimizer_database.db.
        /// Stores real spec data for SolarEdge S/P/C/H power optimizers.
        /// </summary>
        public static string optimizerDbConnectionString = null;

        // Single source of truth for the Branch TLS contract: modern stack
        // only (no SSL3/TLS 1.0/TLS 1.1).
        public static SecurityProtocolType AllowedSecurityProtocols =>
            SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        /// <summary>
        /// True only when LoadMenu ran and returned true. The value is reported in the
        /// plugin_loaded telemetry event.
        /// </summary>
        private bool _menuLoaded = false;

        // Command-name strings of every [CommandClass]-decorated type in this
        // assembly, gathered once and cached — the veto gate checks this set
        // on every document lock-mode change.
        private static bool _branchSurfaceGateInstalled = false;
        /// <summary>
        /// Filled once by InstallBranchSurfaceGate before the lock-mode handler is attached, so the
        /// handler never sees it unset.
        /// </summary>
        private static ISet<string> _branchCommandNames;
        /// <summary>
        /// Holds normalized command names that have already triggered the subscription message.
        /// Comparison ignores case, so the message prints at most once per command per session.
        /// </summary>
        private static readonly HashSet<string> _reportedBlockedCommands =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Counts creation attempts in TryGetDocumentEvents, failed ones included. Once the count
        /// reaches MaxDocumentEventsAttempts, no further attempt is made for the rest of the
        /// session.
        /// </summary>
        private static int _documentEventsAttempts;
        private const int MaxDocumentEventsAttempts = 8;
        /// <summary>
        /// Volatile so a value set on one thread is seen by first-chance handlers on other threads.
        /// While it is set, exceptions raised anywhere, including inside telemetry itself, are not
        /// logged.
        /// </summary>
        private static volatile bool _isLoggingException = false;
        /// <summary>
        /// Stops TryLoadPluginAssembly from re-entering itself when a LoadFrom call raises another
        /// AssemblyResolve.
        /// </summary>
        private static bool _isResolvingPluginAssembly;

        /// <summary>
        /// AutoCAD calls this once when the assembly loads, and there are two paths. Under
        /// accoreconsole only the gate and assembly loading are set up before returning. Otherwise
        /// the full sequence runs inside one try; any exception that escapes writes
        /// branch-init-error.txt to the temp folder and shows a dialog instead of propagating into
        /// AutoCAD.
        /// </summary>
        public void Initialize()
        {
            // .NET Framework 4.8 does not bring the CodePages encoding
            // provider (GetEncoding(949) / Shift_JIS for PDF text) into AutoCAD
            // by default; register it on every init.
            ExportEncodingRegistration.RegisterCodePages();

            // Headless context detection: skip every UI-affecting init step
            // when running under accoreconsole. Identified by process name.
            IsHeadless = DetectHeadless();
            // In headless mode no exception handlers, databases, menus or idle callbacks are
            // installed. The gate's subscription check reads the cached property directly, without
            // reloading tokens as the interactive path does.
            if (IsHeadless)
            {
                // Branch command gate first.
                BranchSurfaceGate.Initialize(
                    isHeadless: true,
                    isAutomationContext: IsAutomationContext,
                    subscriptionCheck: () => Auth0Service.HasActiveSubscription);
                // Still need the assembly resolve handler so our managed libs load.
                try
                {
                    var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // The exact System.Collections.Immutable builds are preloaded first because
                    // OnAssemblyResolve never loads that assembly from disk; it only returns a
                    // copy that is already loaded.
                    PreloadImmutableDependencies(dir);
                    var jsonLib = Path.Combine(dir, "Newtonsoft.Json.dll");
                    if (File.Exists(jsonLib))
                    {
                        try { Assembly.LoadFrom(jsonLib); } catch { }
                    }
                    // The handler is subscribed after the explicit loads, so those loads use
                    // normal probing, and the handler covers dependencies requested later.
                    AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                }
                catch { }
                // Every failure above is swallowed, so a headless run continues even if the plugin
                // libraries could not be preloaded.
                return;
            }

            try
            {
                // This and the steps up to the first RunOptionalInitStep are not individually
                // wrapped, so a throw here skips the whole remaining startup and lands in the
                // outer catch.
                CustomerDwgStartupDialogPolicy.ApplyConfiguredStartupSuppression();

                // Clean up old files from previous updates
                CleanupOldFiles();
                // Clear pending version field now that we're running the new version
                ClearPendingVersionIfCurrent();

                // Explicitly preload Newtonsoft.Json from the plugin bundle root so
                // managed consumers bind deterministically to the bundled build.
                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Same order as the headless path: preload the immutable builds, then
                // Newtonsoft.Json, then subscribe the resolve handler.
                PreloadImmutableDependencies(pluginDir);
                var jsonLibPath = Path.Combine(pluginDir, "Newtonsoft.Json.dll");
                if (File.Exists(jsonLibPath))
                {
                    try { Assembly.LoadFrom(jsonLibPath); }
                    catch (Exception) { /* best-effort preload; will retry via resolve/probing. */ }
                }

                // Handle missing dependencies gracefully
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

                // Installed before the global handlers so that reflective-call failures during the
                // rest of startup already have their inner exception reported.
                InstallTargetInvocationDiagnostics();

                // Catch ANY unhandled exception BEFORE it crashes AutoCAD
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    try
                    {
                        // ExceptionObject can be an object that is not an Exception; such cases
                        // are ignored.
                        var ex = e.ExceptionObject as Exception;
                        if (ex == null) return;
                        // Unwrapping first means the dialog names the real failure, for example an
                        // IOException carried inside a TargetInvocationException rather than the
                        // wrapper.
                        ex = UnwrapException(ex);
                        // In automation runs, report without a modal dialog.
                        if (IsAutomationContext)
                        {
                            // The automation path writes to the command line, a temp log and
                            // telemetry, so an unattended run never waits on a modal dialog.
                            ReportUnhandledErrorNonBlocking("Unhandled error", ex);
                            return;
                        }

                        MessageBox.Show(
                            "Branch hit an unhandled error and would have crashed AutoCAD.\n\n" +
                            ex.GetType().Name + ": " + ex.Message + "\n\n" +
                            "Your drawing is likely intact - save a copy before continuing, and report this bug with the drawing and exception text.",
                            "Branch - Unhandled error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch { }
                };

                // Async/Task exceptions with no awaiter.
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
                {
                    try
                    {
                        // Unwrapping here turns an AggregateException holding one exception into
                        // that exception, so the message shows the task's actual error.
                        var ex = UnwrapException(e.Exception);
                        if (IsAutomationContext)
                        {
                            ReportUnhandledErrorNonBlocking("Async task error", ex);
                        }
                        else
                        {
                            MessageBox.Show(
                                "Branch: an async task hit an unhandled error.\n\n" +
                                ex.GetType().Name + ": " + ex.Message,
                                "Branch - Async task error",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        // SetObserved runs after either branch and marks the task exception as
                        // handled, so the runtime's unobserved-exception policy no longer applies
                        // to it.
                        e.SetObserved();
                    }
                    catch { }
                };

                // WinForms Thread-level exceptions: separate hook from
                // AppDomain.UnhandledException.
                System.Windows.Forms.Application.ThreadException += (s, e) =>
                {
                    try
                    {
                        // UI-thread exceptions reach this event only when WinForms is set to catch
                        // them. TrySetUnhandledExceptionMode, called from InitializeAppInsights,
                        // requests that mode.
                        var ex = UnwrapException(e.Exception);
                        if (IsAutomationContext)
                        {
                            ReportUnhandledErrorNonBlocking("UI thread error", ex);
                        }
                        else
                        {
                            MessageBox.Show(
                                "Branch: a UI-thread error was caught.\n\n" +
                                ex.GetType().Name + ": " + ex.Message,
                                "Branch - UI thread error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    catch { }
                };

                // Pre-load WinForms' transitive deps that are sometimes excluded
                // from .bundle PackageContents. Each gets its own try/catch so
                // a missing helper cannot abort App.Initialize for the rest of the
                // plugin load.
                var safeLoaders = new[]
                {
                    "System.Security.Permissions.dll",
                    "System.Security.Cryptography.ProtectedData.dll",
                    "System.Configuration.ConfigurationManager.dll",
                    "Microsoft.ApplicationInsights.dll",
                };
                // Helpers are loaded in list order. A missing file is skipped and a failed load is
                // swallowed, so only DLLs present in the plugin folder get loaded.
                foreach (var dllName in safeLoaders)
                {
                    var dllPath = Path.Combine(pluginDir, dllName);
                    if (!File.Exists(dllPath)) continue;
                    try { Assembly.LoadFrom(dllPath); }
                    catch { /* best-effort helper; main plugin DLL still loads. */ }
                }

                // Branch command gate. Installed BEFORE the ribbon is loaded.
                BranchSurfaceGate.Initialize(
                    isHeadless: IsHeadless,
                    isAutomationContext: IsAutomationContext,
                    subscriptionCheck: () =>
                    {
                        // The gate must read fresh entitlement, not the editor's
                        // boot-time cache: a subscription that activated after launch
                        // has to unlock the commands without an AutoCAD restart.
                        Auth0Service.ReloadPersistedTokens();
                        return Auth0Service.HasActiveSubscription;
                    });
                // When the gate reports disabled, the command gate is installed at once, before
                // any menu loading, so gated commands are hidden from the start of the session.
                if (!BranchSurfaceGate.Enabled)
                {
                    InstallBranchSurfaceGate();
                }

                // Resolve layer names through the active design profile.
                LayerProfileHook.ResolveLayerName = DesignProfileManager.ResolveLayerName;
                // Binds the hook's three delegates to DesignProfileManager, so code that calls
                // LayerProfileHook gets answers based on the active profile.
                LayerProfileHook.HasActiveProfile = DesignProfileManager.HasActiveProfile;
                LayerProfileHook.IsLayerInActiveProfile = DesignProfileManager.IsLayerInActiveProfile;

                // Optional integrations are not allowed to abort plugin load.
                // Wrap each one independently; the rest of Initialize keeps going.
                RunOptionalInitStep("InitializeAppInsights", InitializeAppInsights);
                // Ordered after InitializeAppInsights, so the telemetry instance that step creates
                // is in place when this event is sent.
                if (!BranchSurfaceGate.Enabled)
                {
                    RunOptionalInitStep("BranchSurfacesHiddenTelemetry", () =>
                        Telemetry.TrackEvent("branch_surfaces_hidden"));
                }

                // Apply GDI+ smoothing overrides before any drawing occurs
                RunOptionalInitStep("DrawingPerformanceOptimizer", DrawingPerformanceOptimizer.Initialize);
                // The database steps run in this order: inverter, panel, optimizer, then the 2026
                // copy. Each is isolated, so a failing inverter copy still lets the panel database
                // load, and the failed step's connection string stays null.
                RunOptionalInitStep("InitializeInverterDatabase", InitializeInverterDatabase);
                RunOptionalInitStep("InitializePanelDatabase", InitializePanelDatabase);
                RunOptionalInitStep("InitializeOptimizerDatabase", InitializeOptimizerDatabase);
                RunOptionalInitStep("CopyDev2026Databases", CopyDev2026Databases);
                if (BranchSurfaceGate.Enabled)
                {
                    // Created only when the gate is enabled. TryGetDocumentEvents applies the same
                    // condition and retries creation if this attempt threw.
                    RunOptionalInitStep("DocumentEventHandler", () =>
                            gDocumentEventHandler = new DocumentEventHandler());
                }
                RunOptionalInitStep("AutoCadWebBridge", () =>
                        AutoCadHostBridgeService.Current.Start());

                // Sets the process-wide protocol list used by ServicePointManager-based web
                // requests made after this point.
                ServicePointManager.SecurityProtocol = AllowedSecurityProtocols;
                // Load the ribbon menu
                if (BranchSurfaceGate.Enabled)
                {
                    // A throw inside LoadMenu leaves _menuLoaded false, which the telemetry event
                    // below then reports.
                    RunOptionalInitStep("LoadMenu", () => _menuLoaded = LoadMenu());
                }
                // Install the ribbon on first idle.
                if (BranchSurfaceGate.Enabled)
                {
                    // Each first-idle handler removes itself on its first call, so it runs once
                    // even though Idle fires repeatedly.
                    Application.Idle += OnFirstIdle_InstallPvcaseRibbon;
                }
                // Anonymous telemetry: ribbon load outcome + first-run state.
                // No PII — no drawing content, no URLs, no machine names.
                Telemetry.TrackEvent("plugin_loaded", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "ribbon_loaded", _menuLoaded.ToString() },
                    { "first_run", (!Properties.Settings.Default.CompletedSetup).ToString() },
                });

                // CompletedSetup false means setup has never finished. The wizard handler may
                // reschedule itself if a welcome dialog is still open.
                if (BranchSurfaceGate.Enabled && !Properties.Settings.Default.CompletedSetup)
                {
                    // First run: show the setup wizard once AutoCAD is idle.
                    Application.Idle += OnFirstIdle_ShowSetupWizard;
                }

                // Check for updates on first idle
                Application.Idle += OnFirstIdle_UpdateCheck;
            }
            catch (Exception ex)
            {
                try
                {
                    // The file is written before the dialog so the details survive even if the
                    // dialog cannot be shown. Each failure overwrites the previous file.
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "branch-init-error.txt"),
                        $"{DateTime.UtcNow:O}\n{ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\nInner: {ex.InnerException}");
                }
                catch { }
                MessageBox.Show(
                    $"ObteVio failed to initialize:\n\n{ex.GetType().Name}: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}\n\nInner Exception:\n{ex.InnerException?.Message}",
                    "ObteVio Initialization Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the shared handler and creates it on demand. It returns null when the gate is
        /// disabled, when all attempts are used up, or when no document is open. For example, after
        /// eight failed constructions the ninth call returns null without trying. A failed
        /// construction is logged and counts toward the limit.
        /// </summary>
        internal static DocumentEventHandler TryGetDocumentEvents()
        {
            if (!BranchSurfaceGate.Enabled)
            {
                return null;
            }

            var existing = gDocumentEventHandler;
            if (existing != null)
            {
                return existing;
            }

            if (_documentEventsAttempts >= MaxDocumentEventsAttempts)
            {
                return null;
            }

            // No attempt is spent while no document is active, so calls made before a drawing
            // opens do not use up the limit.
            if (Application.DocumentManager.MdiActiveDocument == null)
            {
                return null;
            }

            _documentEventsAttempts++;
            try
            {
                gDocumentEventHandler = new DocumentEventHandler();
            }
            catch (Exception ex)
            {
                Telemetry.TrackExceptionNoThrow(ex, "App.TryGetDocumentEvents");
            }
            // Returns whatever is now stored, which is null when the constructor threw.
            return gDocumentEventHandler;
        }

        /// <summary>
        /// Hides every Branch-only surface on a machine without a subscription.
        ///
        /// Two layers:
        ///   1. UnloadPartialMenu removes the Branch menu from the running
        ///      session, so every Branch button disappears.
        ///   2. A DocumentLockModeChanged handler vetoes Branch command
        ///      starts typed at the command line.
        /// </summary>
        private static void InstallBranchSurfaceGate()
        {
            // The flag is checked without a lock; this method is private and is called only from
            // Initialize.
            if (_branchSurfaceGateInstalled)
            {
                return;
            }

            var commandClasses = new List<Type>();
            // Command classes are found through assembly-level CommandClassAttribute entries,
            // whose first constructor argument is the Type. A command class not listed that way is
            // left out of the blocked set.
            foreach (var attr in Assembly.GetExecutingAssembly().CustomAttributes)
            {
                if (attr.AttributeType == typeof(CommandClassAttribute))
                {
                    commandClasses.Add((Type)attr.ConstructorArguments[0].Value);
                }
            }
            _branchCommandNames = BranchSurfaceGate.BranchCommandNames(commandClasses);

            // The veto handler is attached before the menu is unloaded, so commands typed at the
            // command line are still vetoed even if the unload step fails.
            Application.DocumentManager.DocumentLockModeChanged += OnBranchDocumentLockModeChanged;
            _branchSurfaceGateInstalled = true;

            // Wrapped separately, so a failed unload is only logged and the gate stays installed.
            RunOptionalInitStep("HideBranchMenu", () =>
                Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu("ObteVio.cuix"));

            // No active document yet: print the startup message on first idle.
            if (Application.DocumentManager.MdiActiveDocument == null)
            {
                // With no document yet, the idle handler keeps firing until one exists, because it
                // unsubscribes only after it finds an editor.
                Application.Idle += OnIdle_StudioStartupMessage;
            }
            else
            {
                OnIdle_StudioStartupMessage(null, EventArgs.Empty);
            }
        }

        private static void OnIdle_StudioStartupMessage(object sender, EventArgs e)
        {
            var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (editor == null)
            {
                return;
            }

            // The handler unsubscribes before writing, so the message is attempted once and is not
            // retried even if WriteMessage throws.
            Application.Idle -= OnIdle_StudioStartupMessage;
            editor.WriteMessage(
                "\nLeaf Automation: type ZALLETOR to open Studio. Branch design tools need a Branch subscription.");
        }

        /// <summary>
        /// Runs on every document lock-mode change, which AutoCAD raises as commands start, and
        /// GlobalCommandName carries the command's global name. A name that IsBlocked rejects is
        /// vetoed, which cancels that command.
        /// </summary>
        private static void OnBranchDocumentLockModeChanged(
            object sender,
            DocumentLockModeChangedEventArgs e)
        {
            string commandName = null;
            try
            {
                commandName = e.GlobalCommandName;
                if (!BranchSurfaceGate.IsBlocked(commandName, _branchCommandNames, BranchSurfaceGate.Enabled))
                {
                    return;
                }

                e.Veto();

                // Veto is silent — AutoCAD shows a cancelled command, so the
                // user gets one gentle nudge per command name per session.
                if (_reportedBlockedCommands.Add(BranchSurfaceGate.NormalizeCommandName(commandName)))
                {
                    e.Document?.Editor?.WriteMessage(
                        "\nThis is a Branch design command. It needs a Branch subscription. Type ZALLETOR for Leaf Automation Studio.");
                }
            }
            catch
            {
                // Veto anything but the Studio command; never let an exception escape into AutoCAD.
                if (!BranchSurfaceGate.IsStudioCommand(commandName))
                {
                    try { e.Veto(); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs a startup step that may fail without stopping startup. Any exception is sent to
        /// telemetry under a label such as "App.Initialize.LoadMenu", and execution continues with
        /// the next step.
        /// </summary>
        internal static void RunOptionalInitStep(string stepName, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Telemetry.TrackExceptionNoThrow(ex, "App.Initialize." + stepName);
            }
        }

        private static void InstallTargetInvocationDiagnostics()
        {
            // The flag is set inside the lock, so a second call, even a concurrent one, returns
            // without adding another handler.
            lock (_targetInvocationDiagnosticsLock)
            {
                if (_targetInvocationDiagnosticsInstalled) return;
                _targetInvocationDiagnosticsInstalled = true;
            }

            // Gate diagnostics by plugin-origin: only surface exceptions that
            // TargetInvocationLog attributes to our plugin namespaces on the
            // command line. Framework-origin TIEs still get logged to the
            // diagnostics file, but they no longer clutter end-user command lines.
            AppDomain.CurrentDomain.FirstChanceException +=
                delegate (object s, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
            {
                // FirstChanceException fires for every thrown exception, caught or not, so only
                // TargetInvocationExceptions that carry an inner exception go further.
                var tie = e.Exception as TargetInvocationException;
                if (tie == null || tie.InnerException == null) return;
                var inner = App.UnwrapException(tie.InnerException);

                // Origin is judged on the original inner exception and its wrapper, not on the
                // fully unwrapped one used for the message.
                bool isPluginOrigin = TargetInvocationLog.IsPluginOriginated(
                    tie.InnerException,
                    tie,
                    TargetInvocationLog.PluginNamespacePrefixes);

                // Deduplication is by type and message, e.g. "System.IO.IOException|File in use".
                // That pair is logged and printed only on its first occurrence in the session,
                // whatever its origin.
                string key = inner.GetType().FullName + "|" + inner.Message;
                lock (_targetInvocationDiagnosticsLock)
                {
                    if (!_reportedTargetInvocationDiagnostics.Add(key)) return;
                }

                string summary = "Leaf Solar TargetInvocationException inner: "
                                 + inner.GetType().Name + ": "
                                 + inner.Message;

                // Always log to the diagnostics file, even when the exception
                // originates in Autodesk framework code.
                try
                {
                    // The log sits under the local application data folder in ObteVio\diagnostics,
                    // apart from the hardware data directory, and each entry records the running
                    // assembly version.
                    TargetInvocationLog.Append(
                        Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "ObteVio",
                            "diagnostics",
                            "target-invocation.log"),
                        Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                        inner,
                        tie);
                }
                catch { }

                // Silence command-line noise for framework-origin TIEs. The
                // diagnostics log still has the entry for developers.
                if (!isPluginOrigin) return;

                try
                {
                    // The summary goes to the active document's command line; with no document
                    // open it is dropped.
                    var sw = Application.DocumentManager.MdiActiveDocument?.Editor;
                    sw?.WriteMessage("\n" + summary);
                }
                catch { }
            };
        }

        /// <summary>
        /// Peels wrappers in a loop. A TargetInvocationException with an inner exception is
        /// replaced by that inner exception, and an AggregateException holding exactly one
        /// exception is replaced by that one; an AggregateException holding two stays as it is. For
        /// example, a TargetInvocationException around an AggregateException around one IOException
        /// yields the IOException.
        /// </summary>
        private static Exception UnwrapException(Exception ex)
        {
            while (ex != null)
            {
                if (ex is TargetInvocationException tie && tie.InnerException != null)
                {
                    ex = tie.InnerException;
                    continue;
                }
                if (ex is AggregateException ag && ag.InnerExceptions != null && ag.InnerExceptions.Count == 1)
                {
                    ex = ag.InnerExceptions[0];
                    continue;
                }
                break;
            }
            // A null input returns a new Exception with the message "unknown error", so callers
            // can always read its type and message.
            return ex ?? new Exception("unknown error");
        }

        private static void OnFirstIdle_UpdateCheck(object sender, EventArgs e)
        {
            // The handler removes itself before starting the check, so the check runs once per
            // session.
            Application.Idle -= OnFirstIdle_UpdateCheck;
            UpdateChecker.CheckInBackground();
        }

        private static void OnFirstIdle_InstallPvcaseRibbon(object sender, EventArgs e)
        {
            // Same one-shot pattern: unsubscribe first, then install the ribbon.
            Application.Idle -= OnFirstIdle_InstallPvcaseRibbon;
            PvcaseRibbon.Install();
        }

        private static bool IsAutomationContext
        {
            get
            {
                // True only when BRANCH_AUTOMATION is exactly "1"; values such as "true" or " 1"
                // do not count. The variable is read on every access, so a change to the process
                // environment takes effect at once.
                return string.Equals(
                    Environment.GetEnvironmentVariable("BRANCH_AUTOMATION"),
                    "1",
                    StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Reports through three channels, each in its own try so one failure does not skip the
        /// others: the command line, a log appended in the temp folder, and telemetry labelled
        /// "automation_" plus the channel, e.g. "automation_UI thread error".
        /// </summary>
        private static void ReportUnhandledErrorNonBlocking(string channel, Exception ex)
        {
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\n[Leaf Solar] " + channel + ": " + ex.GetType().Name + ": " + ex.Message + "\n");
            }
            catch { }
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "branch-unhandled-errors.txt"),
                    string.Format("{0:O} [{1}] {2}: {3}\n{4}\n\n",
                        DateTime.UtcNow, channel, ex.GetType().FullName, ex.Message, ex.StackTrace));
            }
            catch { }
            try { Telemetry.TrackException(ex, "automation_" + channel); } catch { }
        }

        private static void OnFirstIdle_ShowSetupWizard(object sender, EventArgs e)
        {
            Application.Idle -= OnFirstIdle_ShowSetupWizard;
            // In automation runs only a telemetry event is sent and no dialog is shown.
            if (IsAutomationContext)
            {
                Telemetry.TrackEvent("setup_wizard_suppressed_automation");
                return;
            }

            if (CustomerDwgWelcomeService.IsWelcomeActive)
            {
                // While a welcome dialog is active, the handler re-subscribes to Idle when that
                // dialog closes, so the wizard appears afterwards and not on top of it.
                CustomerDwgWelcomeService.RunWhenActiveWelcomeCloses(delegate
                {
                    Application.Idle += OnFirstIdle_ShowSetupWizard;
                });
                return;
            }

            try
            {
                Telemetry.TrackEvent("setup_wizard_shown");
                var wizard = new SetupWizardForm();
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(wizard);
                // LaunchDemo takes precedence over OpenCuiAfterClose when both are set. Each
                // outcome is recorded as launch_demo, open_cui or skipped.
                if (wizard.LaunchDemo)
                {
                    Telemetry.TrackEvent("setup_wizard_completed",
                        new System.Collections.Generic.Dictionary<string, string>
                        { { "outcome", "launch_demo" } });
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        // The trailing space ends the command like pressing Enter. The string is
                        // queued on the active document, which is activated, and it is not echoed.
                        doc.SendStringToExecute("BRANCH ", true, false, false);
                    }
                    else
                    {
                        // With no document open there is nowhere to send a command, so the palette
                        // set is toggled directly.
                        Palette.LeafPaletteSet.Toggle();
                    }
                }
                else if (wizard.OpenCuiAfterClose)
                {
                    Telemetry.TrackEvent("setup_wizard_completed",
                        new System.Collections.Generic.Dictionary<string, string>
                        { { "outcome", "open_cui" } });
                    Application.DocumentManager.MdiActiveDocument?
                        .SendStringToExecute("_CUI ", true, false, false);
                }
                else
                {
                    Telemetry.TrackEvent("setup_wizard_completed",
                        new System.Collections.Generic.Dictionary<string, string>
                        { { "outcome", "skipped" } });
                }
            }
            catch { /* Don't let a welcome-dialog failure break plugin load. */ }
        }

        /// <summary>
        /// Deletes *.old files in the plugin folder. Each delete is tried separately, so one locked
        /// file does not stop the rest, and a file that fails remains for the next start.
        /// </summary>
        private void CleanupOldFiles()
        {
            try
            {
                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (pluginDir == null) return;

                // Clean up any .old files from previous updates
                var oldFiles = Directory.GetFiles(pluginDir, "*.old");
                foreach (var oldFile in oldFiles)
                {
                    try
                    {
                        File.Delete(oldFile);
                    }
                    catch
                    {
                        // File might still be locked, will be cleaned up next time or manually
                    }
                }
            }
            catch
            {
                // Best effort cleanup, don't fail if we can't
            }
        }

        private void ClearPendingVersionIfCurrent()
        {
            try
            {
                // PendingVersion is cleared whenever it is non-empty, without comparing it to the
                // running version. Settings are saved only in that case.
                if (string.IsNullOrEmpty(Properties.Settings.Default.PendingVersion))
                {
                    return;
                }
                Properties.Settings.Default.PendingVersion = "";
                Properties.Settings.Default.Save();
            }
            catch
            {
                // Best effort; a stale pending version is harmless.
            }
        }

        /// <summary>
        /// The order is: detach AutoCAD event handlers, stop the web bridge, save the inverter
        /// dictionary, restore drawing settings, and stop telemetry last. None of these steps is
        /// wrapped, so a throw in an early step skips all the later ones.
        /// </summary>
        void IExtensionApplication.Terminate()
        {
            // Defensive: unhook the startup-message idle handler in case it never fired.
            Application.Idle -= OnIdle_StudioStartupMessage;
            if (_branchSurfaceGateInstalled)
            {
                // Unhooked only when it was attached, matching the flag that
                // InstallBranchSurfaceGate sets.
                Application.DocumentManager.DocumentLockModeChanged -= OnBranchDocumentLockModeChanged;
            }
            AutoCadHostBridgeService.Current.Stop();

            // Save inverter data before unloading
            Properties.Settings.Default.LocalInverterList = JsonConvert.SerializeObject(GetInveterDict());
            // The dictionary serialized to JSON into LocalInverterList just above is persisted
            // here, and InitStaticSettings reads it back on the next start.
            Properties.Settings.Default.Save();

            // Restore GDI+ smoothing settings
            DrawingPerformanceOptimizer.Restore();

            ShutdownAppInsights();
        }

        /// <summary>
        /// Looks for ObteVio.cuix next to the assembly, then one folder up, and returns false with
        /// a command-line note when neither exists. Otherwise it may patch the main CUI once,
        /// queues the load commands, and returns true once they are queued, before they have run.
        /// </summary>
        private bool LoadMenu()
        {
            Editor appEditor = Application.DocumentManager.MdiActiveDocument?.Editor;
            var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string acSampleMenuFilePath = Path.Combine(pluginDir, "ObteVio.cuix");

            if (!File.Exists(acSampleMenuFilePath))
            {
                acSampleMenuFilePath = Path.Combine(Path.GetFullPath(Path.Combine(pluginDir, "..")), "ObteVio.cuix");
            }

            if (!File.Exists(acSampleMenuFilePath))
            {
                appEditor?.WriteMessage("\nCan't find menu file ObteVio.cuix");
                return false;
            }

            UnicodeEncoding uniEncoding = new UnicodeEncoding();
            // Convert backslashes to forward slashes for AutoCAD command parsing
            string cuiPath = acSampleMenuFilePath.Replace("\\", "/");

            // Save current workspace before loading CUI
            string currentWs = (string)Application.GetSystemVariable("WSCURRENT") ?? string.Empty;

            // One-time patch: add the OBTEVIO tab to every workspace's
            // ribbon in the loaded main CUI.
            if (!ObteVio.Properties.Settings.Default.WorkspacesPatched)
            {
                // The setting flips only on success, so a failed patch is retried on the next
                // load. Success includes the case where every workspace already had the tab.
                if (TryAddTabToAllWorkspaces("OBTEVIO", "RBNU_242_55DAA"))
                {
                    ObteVio.Properties.Settings.Default.WorkspacesPatched = true;
                    ObteVio.Properties.Settings.Default.Save();
                }
            }

            // Load CUI to inject Leaf tabs
            ads_queueexpr(uniEncoding.GetBytes("(command \"_FILEDIA\" \"0\")"));
            ads_queueexpr(uniEncoding.GetBytes("(command \"_CUILOAD\" \"" + cuiPath + "\")"));
            ads_queueexpr(uniEncoding.GetBytes("(command \"_FILEDIA\" \"1\")"));

            // Restore saved workspace to force ribbon refresh
            if (!string.IsNullOrEmpty(currentWs))
            {
                // Both workspace commands use the saved name and are queued after the CUILOAD
                // expressions, so they run once the menu has loaded.
                ads_queueexpr(uniEncoding.GetBytes("(command \"_.WORKSPACE\" \"" + currentWs + "\" \"_S\")"));
                ads_queueexpr(uniEncoding.GetBytes("(command \"_.WORKSPACE\" \"" + currentWs + "\" \"_R\")"));
            }

            return true;
        }

        /// <summary>
        /// Adds a RibbonTab reference to every workspace's WSRibbonRoot in the
        /// CUI currently loaded in AutoCAD, so a fresh CUILOAD shows the tab
        /// in every workspace.
        /// </summary>
        private bool TryAddTabToAllWorkspaces(string menuGroup, string tabId)
        {
            try
            {
                // MENUNAME gives the main customization file path, sometimes without its
                // extension, so ".cuix" is appended when missing; "acad" becomes "acad.cuix".
                string menuName = Application.GetSystemVariable("MENUNAME") as string;
                if (string.IsNullOrEmpty(menuName))
                {
                    return false;
                }

                string cuixPath = menuName.EndsWith(".cuix", StringComparison.OrdinalIgnoreCase)
                    ? menuName
                    : menuName + ".cuix";

                if (!File.Exists(cuixPath))
                {
                    return false;
                }

                // The first pass opens the archive read-only and only checks whether any workspace
                // with a WSRibbonRoot lacks a reference with this TabId. The write pass below runs
                // only in that case, so an already patched file is never rewritten.
                bool needsModify = false;
                using (var archive = ZipFile.OpenRead(cuixPath))
                {
                    var entry = archive.GetEntry("WorkspaceRoot.cui");
                    if (entry == null)
                    {
                        // Returning true here also sets WorkspacesPatched, so a file without
                        // WorkspaceRoot.cui is not checked again.
                        return true; // No workspaces — nothing to modify.
                    }
                    string xml;
                    using (var reader = new System.IO.StreamReader(entry.Open(), System.Text.Encoding.UTF8, true))
                        xml = reader.ReadToEnd();

                    var doc = new XmlDocument();
                    doc.LoadXml(xml);
                    // Workspaces without a WSRibbonRoot child are skipped in both passes and never
                    // receive the tab.
                    foreach (XmlElement ws in doc.GetElementsByTagName("Workspace"))
                    {
                        var ribbonRoot = ws["WSRibbonRoot"];
                        if (ribbonRoot == null)
                            continue;
                        bool alreadyHas = false;
                        foreach (XmlElement tab in ribbonRoot.GetElementsByTagName("WSRibbonTabSourceReference"))
                        {
                            if (tab.GetAttribute("TabId") == tabId)
                            {
                                alreadyHas = true;
                                break;
                            }
                        }
                        if (!alreadyHas)
                        {
                            needsModify = true;
                            break;
                        }
                    }
                }

                if (!needsModify)
                {
                    return true; // Already patched.
                }

                // Open for update and rewrite the CUI file.
                using (var archive = ZipFile.Open(cuixPath, ZipArchiveMode.Update))
                {
                    var entry = archive.GetEntry("WorkspaceRoot.cui");
                    if (entry == null)
                    {
                        return true;
                    }

                    string xml;
                    using (var reader = new System.IO.StreamReader(entry.Open(), System.Text.Encoding.UTF8, true))
                        xml = reader.ReadToEnd();

                    var doc = new XmlDocument();
                    doc.LoadXml(xml);

                    bool modified = false;
                    foreach (XmlElement ws in doc.GetElementsByTagName("Workspace"))
                    {
                        var ribbonRoot = ws["WSRibbonRoot"];
                        if (ribbonRoot == null)
                            continue;
                        bool alreadyHas = false;
                        foreach (XmlElement tab in ribbonRoot.GetElementsByTagName("WSRibbonTabSourceReference"))
                        {
                            if (tab.GetAttribute("TabId") == tabId)
                            {
                                alreadyHas = true;
                                break;
                            }
                        }
                        if (!alreadyHas)
                        {
                            // GetAttribute returns an empty string for a missing attribute, and
                            // the seed is the workspace UID followed by the tab ID.
                            var wsUid = ws.GetAttribute("UID") ?? "";

                            // Deterministic UID: no Guid.NewGuid() anywhere in the cui editing chain.
                            uint hash = 2166136261u;
                            string seed = wsUid + tabId;
                            for (int i = 0; i < seed.Length; i++)
                            {
                                hash ^= seed[i];
                                hash *= 16777619u;
                            }
                            // The low 12 bits become three hex digits and the next 20 bits become
                            // five. For example, hash 0x12345678 gives 0x678 and 0x12345, so the
                            // UID is LSRF_678_12345.
                            string newUid = string.Format(
                                "LSRF_{0:X3}_{1:X5}",
                                hash % 4096u,
                                (hash >> 12) & 0xFFFFFu);

                            // The new reference carries the menu group and tab ID passed in, is
                            // shown but not active, and gets a ModifiedRev child with fixed
                            // version attributes.
                            var newRef = doc.CreateElement("WSRibbonTabSourceReference");
                            newRef.SetAttribute("MenuGroup", menuGroup);
                            newRef.SetAttribute("TabId", tabId);
                            newRef.SetAttribute("Show", "true");
                            newRef.SetAttribute("IsActive", "false");
                            newRef.SetAttribute("UID", newUid);

                            var modifiedRev = doc.CreateElement("ModifiedRev");
                            modifiedRev.SetAttribute("MajorVersion", "18");
                            modifiedRev.SetAttribute("MinorVersion", "1");
                            modifiedRev.SetAttribute("UserVersion", "0");
                            newRef.AppendChild(modifiedRev);

                            ribbonRoot.AppendChild(newRef);
                            modified = true;
                        }
                    }

                    if (modified)
                    {
                        // The old entry is deleted before a same-named one is created, so the
                        // archive holds a single WorkspaceRoot.cui.
                        entry.Delete();
                        using (var ws = archive.CreateEntry("WorkspaceRoot.cui").Open())
                        {
                            // Writes UTF-8 without a byte-order mark, indented with two spaces,
                            // and keeps the XML declaration.
                            var settings = new XmlWriterSettings
                            {
                                Indent = true,
                                IndentChars = "  ",
                                Encoding = new UTF8Encoding(false),
                                OmitXmlDeclaration = false,
                            };
                            using (var writer = XmlWriter.Create(ws, settings))
                            {
                                doc.Save(writer);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                // Any failure, including a locked or invalid archive, returns false. The setting
                // stays unset, so the next load tries again.
                return false;
            }
        }

        /// <summary>
        /// Queues a TOOLPALETTES command that switches the palette group. A queueing error is
        /// printed and sent to telemetry instead of being thrown.
        /// </summary>
        private void ShowAllPalettes()
        {
            try
            {
                var uniEncoding = new UnicodeEncoding();
                // Set palette group to "All Palettes"
                ads_queueexpr(uniEncoding.GetBytes("(command \"_.-TOOLPALETTES\" \"_Group\" \"All Palettes\")"));
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage($"\nError setting palette group: {ex.Message}");
                Telemetry.TrackException(ex, "App.ShowAllPalettes");
            }
        }

        /// <summary>
        /// Creates the telemetry instance and adds a second set of global handlers beside the ones
        /// Initialize installs. These only send telemetry while those show dialogs, and both sets
        /// run for each event.
        /// </summary>
        internal void InitializeAppInsights()
        {
            // Replaces any earlier telemetry instance; the constructor is given null.
            Telemetry.Instance = new GoogleCloudTelemetry(null);
            TrySetUnhandledExceptionMode();

            System.Windows.Forms.Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
        }

        internal static void TrySetUnhandledExceptionMode()
        {
            try
            {
                // SetUnhandledExceptionMode throws InvalidOperationException once WinForms windows
                // exist in the process. The catch keeps whatever mode is already active.
                System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            }
            catch (InvalidOperationException)
            {
                // The host may already own the UI pump. Keep plugin
                // startup alive and preserve the mode the host process chose.
            }
        }

        private void ShutdownAppInsights()
        {
            if (Telemetry.Instance != null)
            {
                Telemetry.Instance.Stop();
            }
        }

        /// <summary>
        /// Picks the per-user inverter database. The 2026 file is preferred and is copied from the
        /// bundle's Data folder when missing; otherwise the legacy file is used, copied from the
        /// bundle if it is missing too. A user with only the legacy file and no bundled 2026 file
        /// keeps using the legacy file.
        /// </summary>
        private void InitializeInverterDatabase()
        {
            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                APP_DATA_COMPANY_NAME,
                APP_DATA_PRODUCT_NAME);

            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // start is harmless.
            Directory.CreateDirectory(appDataDir);

            var userDbPath2026 = Path.Combine(appDataDir, "inverter_database_2026.db");
            var userDbPathLegacy = Path.Combine(appDataDir, "inverter_database.db");
            if (!File.Exists(userDbPath2026))
            {
                var sourceDbPath2026 = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Data",
                    "inverter_database_2026.db");
                if (File.Exists(sourceDbPath2026))
                {
                    File.Copy(sourceDbPath2026, userDbPath2026);
                }
            }
            var userDbPath = File.Exists(userDbPath2026) ? userDbPath2026 : userDbPathLegacy;
            if (!File.Exists(userDbPath))
            {
                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var sourceDbPath = Path.Combine(pluginDir, "Data", "inverter_database.db");
                // If the bundled legacy source is also missing, File.Copy throws. The connection
                // string then stays null and the seed steps are skipped.
                File.Copy(sourceDbPath, userDbPath);
            }

            // The connection string is set before seeding, so a failed seed still leaves the
            // database usable.
            inverterDbConnectionString = $"Data Source={userDbPath}";
            // Seeding runs on every start. Both seed methods look rows up by model and series, so
            // repeated starts do not duplicate rows.
            SeedMissingSolarEdgeInverters(userDbPath);
            SeedMissingTmeicCentralInverters(userDbPath);
        }

        /// <summary>
        /// Inserts only rows whose model and series pair is missing, and never changes existing
        /// rows. The same model under two series names counts as two separate rows.
        /// </summary>
        private static void SeedMissingSolarEdgeInverters(string dbPath)
        {
            // Row fields by index: 0 series, 1 model, 2 MaximumDCPower, 3 MaxDCVoltage, 4
            // MinDCVoltageFeed, 5 MPPTVoltageRange, 6 NumMPPTTrackers, 7 DCInputs, 8 MaxACPower, 9
            // NominalACVoltage, 10 MaxACCurrent. This order must match the parameter assignments
            // below.
            object[][] rows =
            {
                new object[] { "Three Phase 208V", "SE9KUS", 12.15, 500, 200, "200 ~ 480", 1, 2, 9.0, "208", 25.0 },
                new object[] { "Three Phase USA-DC", "SE10KUS", 17.5, 600, 370, "370 ~ 600", 1, 3, 10.0, "208", 27.8 },
                new object[] { "Three Phase", "SE14.4KUS", 25.2, 480, 200, "200 ~ 480", 1, 4, 14.4, "208", 40.0 },
                new object[] { "Three Phase", "SE16KUS", 28.0, 480, 200, "200 ~ 480", 1, 4, 16.0, "208", 44.4 },
                new object[] { "Three Phase USA-DC", "SE17.3KUS", 30.3, 600, 370, "370 ~ 600", 1, 3, 17.3, "208", 48.2 },
                new object[] { "Synergy 208V", "SE43.2KUS", 64.8, 600, 370, "370 ~ 600", 1, 9, 43.2, "208", 120.0 },
                new object[] { "Synergy USA-DC", "SE50KUS", 87.5, 600, 370, "370 ~ 600", 1, 9, 50.0, "208", 139.5 },
                new object[] { "Three Phase USA-DC", "SE20KUS", 35.0, 1000, 840, "840 ~ 1000", 1, 3, 20.0, "480", 24.1 },
                new object[] { "Three Phase", "SE25KUS", 43.8, 900, 380, "380 ~ 850", 1, 4, 25.0, "480", 30.2 },
                new object[] { "Three Phase", "SE27.6KUS", 48.3, 900, 380, "380 ~ 850", 1, 4, 27.6, "480", 33.3 },
                new object[] { "Three Phase USA-DC", "SE30KUS", 52.5, 1000, 840, "840 ~ 1000", 1, 3, 30.0, "480", 36.2 },
                new object[] { "Three Phase SetApp", "SE30KUS", 52.5, 1000, 840, "840 ~ 1000", 1, 4, 30.0, "480", 36.2 },
                new object[] { "Three Phase USA-DC", "SE33.3KUS", 50.0, 1000, 840, "840 ~ 1000", 1, 3, 33.3, "480", 40.0 },
                new object[] { "Three Phase USA-DC", "SE40KUS", 70.0, 1000, 840, "840 ~ 1000", 1, 3, 40.0, "480", 48.2 },
                new object[] { "Three Phase SetApp", "SE40KUS", 70.0, 1000, 840, "840 ~ 1000", 1, 4, 40.0, "480", 48.2 },
                new object[] { "Synergy 480V", "SE55KUS", 96.3, 1000, 850, "850 ~ 1000", 1, 8, 55.0, "480", 66.2 },
                new object[] { "Synergy 480V", "SE66.6KUS", 116.5, 1000, 850, "850 ~ 1000", 1, 8, 66.6, "480", 80.2 },
                new object[] { "Synergy 480V", "SE80KUS", 140.0, 1000, 850, "850 ~ 1000", 1, 8, 80.0, "480", 96.5 },
                new object[] { "Synergy 480V", "SE82.8KUS", 144.9, 1000, 850, "850 ~ 1000", 1, 8, 82.8, "480", 99.6 },
                new object[] { "Synergy 480V", "SE100KUS", 175.0, 1000, 850, "850 ~ 1000", 1, 12, 100.0, "480", 120.0 },
                new object[] { "Synergy 480V", "SE110KUS", 210.0, 1000, 850, "850 ~ 1000", 1, 12, 110.0, "480", 144.3 },
                new object[] { "Synergy 480V", "SE120KUS", 210.0, 1000, 850, "850 ~ 1000", 1, 12, 120.0, "480", 144.3 },
                new object[] { "Synergy 400V", "SE66.6K", 116.5, 1000, 680, "680 ~ 1000", 1, 8, 66.6, "400", 96.5 },
                new object[] { "Synergy 400V", "SE90K", 157.5, 1000, 680, "680 ~ 1000", 1, 12, 90.0, "400", 145.0 },
                new object[] { "Synergy 400V", "SE100K", 175.0, 1000, 680, "680 ~ 1000", 1, 12, 100.0, "400", 145.0 },
                new object[] { "Synergy 480V ROW", "SE120K", 210.0, 1000, 680, "680 ~ 1000", 1, 12, 120.0, "480", 145.0 },
                new object[] { "TerraMax", "SE250KUS", 570.0, 1500, 850, "850 ~ 1500", 1, 2, 250.0, "600", 276.1 },
                new object[] { "TerraMax", "SE285KUS", 570.0, 1500, 850, "850 ~ 1500", 1, 2, 285.0, "600", 276.1 },
                new object[] { "TerraMax", "SE330KUS", 660.0, 1500, 850, "850 ~ 1500", 1, 2, 330.0, "690", 276.1 }
            };

            try
            {
                // Opens its own connection on the path it is given rather than going through
                // inverterDbConnectionString.
                using (var conn = new SQLiteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    // Both commands are prepared once and their parameters are rebound for each
                    // row. There is no transaction, so each insert commits on its own and rows
                    // inserted before a failure stay.
                    using (var check = conn.CreateCommand())
                    using (var insert = conn.CreateCommand())
                    {
                        check.CommandText = "SELECT COUNT(*) FROM Inverters WHERE ModelName = @model AND SeriesName = @series";
                        check.Parameters.Add(new SQLiteParameter("@model"));
                        check.Parameters.Add(new SQLiteParameter("@series"));

                        // ENFID, the PDF and picture fields, and the company name are fixed
                        // literals. The last column is 1 for every row seeded here, while the
                        // other inverter seed method writes 0.
                        insert.CommandText = @"INSERT INTO Inverters
                            (ENFID, CompanyName, SeriesName, ModelName, MaximumDCPower, MaxDCVoltage,
                             MinDCVoltageFeed, MPPTVoltageRange, NumMPPTTrackers, DCInputs, MaxACPower,
                             NominalACVoltage, MaxACCurrent, PDFDownload, InverterPicture, SolarEdge)
                            VALUES (0, 'SolarEdge', @series, @model, @dc, @maxV, @minV, @mppt, @t, @in, @ac, @vac, @iac, '', '', 1)";
                        insert.Parameters.Add(new SQLiteParameter("@series"));
                        insert.Parameters.Add(new SQLiteParameter("@model"));
                        insert.Parameters.Add(new SQLiteParameter("@dc"));
                        insert.Parameters.Add(new SQLiteParameter("@maxV"));
                        insert.Parameters.Add(new SQLiteParameter("@minV"));
                        insert.Parameters.Add(new SQLiteParameter("@mppt"));
                        insert.Parameters.Add(new SQLiteParameter("@t"));
                        insert.Parameters.Add(new SQLiteParameter("@in"));
                        insert.Parameters.Add(new SQLiteParameter("@ac"));
                        insert.Parameters.Add(new SQLiteParameter("@vac"));
                        insert.Parameters.Add(new SQLiteParameter("@iac"));

                        foreach (var row in rows)
                        {
                            check.Parameters["@series"].Value = row[0];
                            check.Parameters["@model"].Value = row[1];
                            // SQLite returns COUNT(*) as a 64-bit integer, which is why the boxed
                            // result is unboxed as long.
                            if ((long)check.ExecuteScalar() > 0)
                            {
                                continue;
                            }

                            insert.Parameters["@series"].Value = row[0];
                            insert.Parameters["@model"].Value = row[1];
                            insert.Parameters["@dc"].Value = row[2];
                            insert.Parameters["@maxV"].Value = row[3];
                            insert.Parameters["@minV"].Value = row[4];
                            insert.Parameters["@mppt"].Value = row[5];
                            insert.Parameters["@t"].Value = row[6];
                            insert.Parameters["@in"].Value = row[7];
                            insert.Parameters["@ac"].Value = row[8];
                            insert.Parameters["@vac"].Value = row[9];
                            insert.Parameters["@iac"].Value = row[10];
                            insert.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch
            {
                // Database seed repair is best-effort; the plugin can still run
                // with the unmodified DB if SQLite refuses the write.
            }
        }

        /// <summary>
        /// Upserts a short fixed list: a missing model and series pair is inserted, and an existing
        /// one has every spec column overwritten. Changes made to these rows therefore also reach
        /// databases seeded on earlier starts.
        /// </summary>
        private static void SeedMissingTmeicCentralInverters(string dbPath)
        {
            // Row fields by index: 0 company, 1 series, 2 model, 3 MaximumDCPower, 4 MaxDCVoltage,
            // 5 MinDCVoltageFeed, 6 MPPTVoltageRange, 7 NumMPPTTrackers, 8 DCInputs, 9 MaxACPower,
            // 10 NominalACVoltage, 11 MaxACCurrent, 12 PDFDownload. DBNull.Value entries are
            // stored as SQL NULL.
            object[][] rows =
            {
                new object[] { "TMEIC", "NINJA", "NINJA-840", DBNull.Value, 1500, 915, "915 ~ 1300", 1, 1, 840.0, "", DBNull.Value, "https://www.tmeic.com/products/solar-ware-ninja-universal-pcs/" },
                new object[] { "TMEIC", "NINJA", "NINJA-5.05", DBNull.Value, 1500, DBNull.Value, DBNull.Value, 6, 36, 5050.0, "", DBNull.Value, "" },
                new object[] { "TMEIC", "NINJA", "NINJA-4.20", DBNull.Value, 1500, DBNull.Value, DBNull.Value, 5, 30, 4200.0, "", DBNull.Value, "" }
            };

            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    using (var check = conn.CreateCommand())
                    {
                        check.CommandText = "SELECT COUNT(*) FROM Inverters WHERE ModelName = @model AND SeriesName = @series";
                        check.Parameters.Add(new SQLiteParameter("@model"));
                        check.Parameters.Add(new SQLiteParameter("@series"));

                        foreach (var row in rows)
                        {
                            check.Parameters["@series"].Value = row[1];
                            check.Parameters["@model"].Value = row[2];
                            long count = (long)check.ExecuteScalar();

                            // A new command is made for each row because its SQL text differs
                            // between insert and update.
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = count == 0
                                    ? @"INSERT INTO Inverters
                                        (ENFID, CompanyName, SeriesName, ModelName, MaximumDCPower, MaxDCVoltage,
                                         MinDCVoltageFeed, MPPTVoltageRange, NumMPPTTrackers, DCInputs, MaxACPower,
                                         NominalACVoltage, MaxACCurrent, PDFDownload, InverterPicture, SolarEdge)
                                        VALUES (0, @company, @series, @model, @dc, @maxV, @minV, @mppt, @t, @in, @ac, @vac, @iac, @pdf, '', 0)"
                                    : @"UPDATE Inverters SET
                                        CompanyName = @company,
                                        MaximumDCPower = @dc,
                                        MaxDCVoltage = @maxV,
                                        MinDCVoltageFeed = @minV,
                                        MPPTVoltageRange = @mppt,
                                        NumMPPTTrackers = @t,
                                        DCInputs = @in,
                                        MaxACPower = @ac,
                                        NominalACVoltage = @vac,
                                        MaxACCurrent = @iac,
                                        PDFDownload = @pdf,
                                        InverterPicture = '',
                                        SolarEdge = 0
                                    WHERE ModelName = @model AND SeriesName = @series";
                                cmd.Parameters.AddWithValue("@company", row[0]);
                                cmd.Parameters.AddWithValue("@series", row[1]);
                                cmd.Parameters.AddWithValue("@model", row[2]);
                                cmd.Parameters.AddWithValue("@dc", row[3]);
                                cmd.Parameters.AddWithValue("@maxV", row[4]);
                                cmd.Parameters.AddWithValue("@minV", row[5]);
                                cmd.Parameters.AddWithValue("@mppt", row[6]);
                                cmd.Parameters.AddWithValue("@t", row[7]);
                                cmd.Parameters.AddWithValue("@in", row[8]);
                                cmd.Parameters.AddWithValue("@ac", row[9]);
                                cmd.Parameters.AddWithValue("@vac", row[10]);
                                cmd.Parameters.AddWithValue("@iac", row[11]);
                                cmd.Parameters.AddWithValue("@pdf", row[12]);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                // Reached only when every row succeeded, so the cached inverter list is dropped
                // only after a complete seed. On failure the cache keeps its old contents.
                HardwareListCache.InvalidateInverters();
            }
            catch
            {
                // Best-effort seed repair: if the DB is read-only, keep the
                // existing generic data path alive.
            }
        }

        /// <summary>
        /// Uses the same 2026-then-legacy selection as the inverter database, with the pv_modules
        /// files. A missing bundled legacy source makes File.Copy throw, which leaves both panel
        /// connection strings unchanged.
        /// </summary>
        private void InitializePanelDatabase()
        {
            // Use public AppData directory for database storage
            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                APP_DATA_COMPANY_NAME,
                APP_DATA_PRODUCT_NAME);

            Directory.CreateDirectory(appDataDir);

            // Prefer pv_modules_2026.db for new installs; fall back to legacy
            // pv_modules.db so existing user installs keep working without any
            // rename or data migration. Mirrors the inverter DB fallback pattern.
            var userDbPath2026 = Path.Combine(appDataDir, "pv_modules_2026.db");
            var userDbPathLegacy = Path.Combine(appDataDir, "pv_modules.db");
            if (!File.Exists(userDbPath2026))
            {
                var sourceDbPath2026 = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Data",
                    "pv_modules_2026.db");
                if (File.Exists(sourceDbPath2026))
                {
                    File.Copy(sourceDbPath2026, userDbPath2026);
                }
            }
            var primaryDbPath = File.Exists(userDbPath2026) ? userDbPath2026 : userDbPathLegacy;

            if (!File.Exists(primaryDbPath))
            {
                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var sourceDbPath = Path.Combine(pluginDir, "Data", "pv_modules.db");
                File.Copy(sourceDbPath, primaryDbPath);
            }

            // Ensure the primary DB has the v2 schema additions (best-effort).
            try
            {
                // Schema v2 is ensured before the Isc backfill, because the backfill needs the v2
                // columns. Each step is best-effort on its own.
                ModuleDatabaseMigrator.EnsureSchemaV2(primaryDbPath);
            }
            catch (System.Exception) { /* migration is best-effort */ }

            // Re-derive Isc for modules after the schema ensure so the v2
            // columns exist; best-effort.
            try
            {
                ModuleIscBackfill.Apply(primaryDbPath);
            }
            catch (System.Exception) { /* backfill is best-effort */ }

            panelDbConnectionString = $"Data Source={primaryDbPath}";

            // Legacy connection = pv_modules.db if we're using the new DB,
            // otherwise null (no legacy fallback exists).
            if (File.Exists(userDbPathLegacy) && !string.Equals(userDbPathLegacy, primaryDbPath, StringComparison.OrdinalIgnoreCase))
            {
                legacyPanelDbConnectionString = $"Data Source={userDbPathLegacy}";
            }
            else
            {
                legacyPanelDbConnectionString = null;
            }

            // Runs last, and only against the primary file.
            SeedMissingSummitLakeModules(primaryDbPath);
        }

        /// <summary>
        /// Adds any missing columns the seed needs, then upserts one module matched
        /// case-insensitively on manufacturer and model joined by a space. When a match exists,
        /// every matching row has its spec columns overwritten and keeps its manufacturer and
        /// model.
        /// </summary>
        private static void SeedMissingSummitLakeModules(string dbPath)
        {
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    EnsureColumn(conn, "pv_modules", "DatasheetUrl", "TEXT");
                    EnsureColumn(conn, "pv_modules", "alpha_isc_pct", "REAL");
                    EnsureColumn(conn, "pv_modules", "gamma_pmax_pct", "REAL");
                    EnsureColumn(conn, "pv_modules", "isc_a", "REAL");
                    EnsureColumn(conn, "pv_modules", "cell_count", "INTEGER");
                    EnsureColumn(conn, "pv_modules", "t_noct_c", "REAL");
                    // SQLite allows adding a NOT NULL column only with a non-null default, so the
                    // two NOT NULL columns carry defaults and existing rows receive 0 and
                    // 'manual'.
                    EnsureColumn(conn, "pv_modules", "bifacial", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(conn, "pv_modules", "bifaciality_pct", "REAL");
                    EnsureColumn(conn, "pv_modules", "length_mm", "INTEGER");
                    EnsureColumn(conn, "pv_modules", "width_mm", "INTEGER");
                    EnsureColumn(conn, "pv_modules", "thickness_mm", "INTEGER");
                    EnsureColumn(conn, "pv_modules", "weight_kg", "REAL");
                    EnsureColumn(conn, "pv_modules", "full_module_name", "TEXT");
                    EnsureColumn(conn, "pv_modules", "source", "TEXT NOT NULL DEFAULT 'manual'");
                    EnsureColumn(conn, "pv_modules", "imported_at", "TEXT");

                    using (var check = conn.CreateCommand())
                    {
                        check.CommandText = @"SELECT COUNT(*) FROM pv_modules
                            WHERE (Manufacturer || ' ' || Model) = @search COLLATE NOCASE";
                        check.Parameters.AddWithValue("@search", "First Solar FS-Series 7 535W");
                        long count = (long)check.ExecuteScalar();

                        const string sql = @"INSERT INTO pv_modules (
                                    Manufacturer, Model, Pmax, Voc, Ipmax, Vpmax, BVoc, DatasheetUrl,
                                    alpha_isc_pct, gamma_pmax_pct, isc_a, cell_count, t_noct_c,
                                    bifacial, bifaciality_pct, length_mm, width_mm, thickness_mm,
                                    weight_kg, full_module_name, source, imported_at)
                                VALUES (
                                    @manufacturer, @model, @pmax, @voc, @ipmax, @vpmax, @bvoc, @datasheet,
                                    @alpha, @gamma, @isc, @cells, @noct,
                                    @bifacial, @bifaciality, @length, @width, @thickness,
                                    @weight, @full, @source, @imported)";
                        const string updateSql = @"UPDATE pv_modules SET
                                    Pmax = @pmax,
                                    Voc = @voc,
                                    Ipmax = @ipmax,
                                    Vpmax = @vpmax,
                                    BVoc = @bvoc,
                                    DatasheetUrl = @datasheet,
                                    alpha_isc_pct = @alpha,
                                    gamma_pmax_pct = @gamma,
                                    isc_a = @isc,
                                    cell_count = @cells,
                                    t_noct_c = @noct,
                                    bifacial = @bifacial,
                                    bifaciality_pct = @bifaciality,
                                    length_mm = @length,
                                    width_mm = @width,
                                    thickness_mm = @thickness,
                                    weight_kg = @weight,
                                    full_module_name = @full,
                                    source = @source,
                                    imported_at = @imported
                                WHERE (Manufacturer || ' ' || Model) = @search COLLATE NOCASE";

                        using (var insert = conn.CreateCommand())
                        {
                            insert.CommandText = count == 0 ? sql : updateSql;
                            insert.Parameters.AddWithValue("@manufacturer", "First Solar");
                            insert.Parameters.AddWithValue("@model", "FS-Series 7 535W");
                            insert.Parameters.AddWithValue("@pmax", 535.0);
                            insert.Parameters.AddWithValue("@voc", 227.2);
                            insert.Parameters.AddWithValue("@ipmax", 2.85);
                            insert.Parameters.AddWithValue("@vpmax", 187.8);
                            insert.Parameters.AddWithValue("@bvoc", -0.28);
                            insert.Parameters.AddWithValue("@datasheet",
                                "https://www.firstsolar.com/-/media/First-Solar/Technical-Documents/Series-7/Series-7-TR1-Datasheet.pdf");
                            insert.Parameters.AddWithValue("@alpha", 0.04);
                            insert.Parameters.AddWithValue("@gamma", -0.32);
                            insert.Parameters.AddWithValue("@isc", 3.06);
                            insert.Parameters.AddWithValue("@cells", 268);
                            insert.Parameters.AddWithValue("@noct", 45.0);
                            insert.Parameters.AddWithValue("@bifacial", 0);
                            insert.Parameters.AddWithValue("@bifaciality", DBNull.Value);
                            insert.Parameters.AddWithValue("@length", 2300);
                            insert.Parameters.AddWithValue("@width", 1216);
                            insert.Parameters.AddWithValue("@thickness", 35);
                            insert.Parameters.AddWithValue("@weight", 39.7);
                            insert.Parameters.AddWithValue("@full", "First Solar FS-7535A-TR1 / FS-Series 7 535W");
                            insert.Parameters.AddWithValue("@source", "summit_lake_bod");
                            insert.Parameters.AddWithValue("@imported", "2026-05-05T00:00:00Z");
                            // @search is bound only for the update, because that is the only
                            // statement that refers to it.
                            if (count > 0)
                            {
                                insert.Parameters.AddWithValue("@search", "First Solar FS-Series 7 535W");
                            }
                            insert.ExecuteNonQuery();
                        }
                    }
                }
                // On success the module list cache is dropped, so the new or updated row is seen
                // the next time the list is read.
                HardwareListCache.InvalidateModules();
            }
            catch
            {
                // Database seed repair is best-effort; the plugin can still run
                // with the unmodified DB if SQLite refuses the write.
            }
        }

        /// <summary>
        /// Adds the column only when ColumnExists finds no column of that name. Both names are
        /// quoted, and ddl is appended verbatim after them, carrying the type and any constraints.
        /// If the table does not exist, the ALTER throws and the caller's catch handles it.
        /// </summary>
        private static void EnsureColumn(SQLiteConnection conn, string tableName, string columnName, string ddl)
        {
            if (ColumnExists(conn, tableName, columnName))
            {
                return;
            }
            using (var alter = conn.CreateCommand())
            {
                alter.CommandText = "ALTER TABLE " + QuoteIdentifier(tableName) + " ADD COLUMN " + QuoteIdentifier(columnName) + " " + ddl;
                alter.ExecuteNonQuery();
            }
        }

        private static bool ColumnExists(SQLiteConnection conn, string tableName, string columnName)
        {
            using (var pragma = conn.CreateCommand())
            {
                pragma.CommandText = "PRAGMA table_info(" + QuoteIdentifier(tableName) + ")";
                using (var reader = pragma.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static string QuoteIdentifier(string name)
        {
            // Wraps the name in double quotes and doubles any embedded quote, so ab"c becomes
            // "ab""c". Null is treated as empty, which gives "".
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        // ==================== Optimizer Database ====================

        /// <summary>
        /// Copies the bundled optimizer_database.db on first run, or creates it
        /// from scratch with SE S/P/C/H Series specs if it is not bundled.
        /// </summary>
        private void InitializeOptimizerDatabase()
        {
            // An existing file is used as it is, with no schema check or seeding, so changes to
            // CreateOptimizerSchema reach only users who have no file yet.
            string appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                APP_DATA_COMPANY_NAME,
                APP_DATA_PRODUCT_NAME);
            var optDbName = "optimizer_database.db";
            string optDbPath = System.IO.Path.Combine(appDataDir, optDbName);

            // Create the directory if needed
            Directory.CreateDirectory(appDataDir);

            // Also check the Data/ bundle source
            if (!File.Exists(optDbPath))
            {
                var pluginDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var sourcePath = System.IO.Path.Combine(pluginDir, "Data", optDbName);
                if (File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, optDbPath);
                }
                else
                {
                    // DB not bundled — create it from scratch
                    CreateOptimizerSchema(optDbPath);
                }
            }

            optimizerDbConnectionString = $"Data Source={optDbPath}";
        }

        /// <summary>
        /// Creates and populates the optimizer_database.db with SE S/P/C/H Series real specs.
        /// Reference: SolarEdge 2024 optimizer datasheets (available on kc.solaredge.com)
        /// </summary>
        private static void CreateOptimizerSchema(string dbPath)
        {
            // Creates the table if absent and inserts rows by position, so each VALUES tuple must
            // list its 13 values in the CREATE TABLE column order. Model is UNIQUE and the insert
            // uses OR IGNORE, so rerunning on a file that already has these models adds nothing.
            // Exceptions propagate, which leaves optimizerDbConnectionString null.
            using (var conn = new SQLiteConnection("Data Source=" + dbPath))
            {
                conn.Open();

                // Create table
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Optimizers (
                        Family TEXT NOT NULL,
                        Model TEXT NOT NULL UNIQUE,
                        MaxInputPower REAL NOT NULL,
                        MaxInputIsc REAL NOT NULL,
                        ModulesPerOptimizer INTEGER NOT NULL,
                        OutputVoltage REAL,
                        MinOptimizersPerString INTEGER,
                        MaxOptimizersPerString INTEGER,
                        MaxContinuousPowerPerString REAL,
                        MaxConnectedPowerPerString REAL,
                        MaxStringLengthDelta INTEGER,
                        CompatibleInverterSeries TEXT,
                        DatasheetUrl TEXT
                    )";
                    cmd.ExecuteNonQuery();
                }

                // Populate with real SE optimizer specs
                // Reference: SolarEdge Power Optimizer Datasheets (2024)
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"INSERT OR IGNORE INTO Optimizers VALUES
                        ('S','S440',440,14.5,1,0,8,25,5700,5700,0,'SE3K,SE5K,SE7.6K,SE10K,SE11.4K','https://knowledge-center.solaredge.com/sites/kc/files/se-power-optimizer-s-series-datasheet.pdf'),
                        ('S','S500',500,15.0,1,0,8,25,5700,5700,0,'SE3K,SE5K,SE7.6K,SE10K,SE11.4K','https://knowledge-center.solaredge.com/sites/kc/files/se-power-optimizer-s-series-datasheet.pdf'),
                        ('P','P370',370,11.0,1,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-add-on-power-optimizer-datasheet.pdf'),
                        ('P','P401',401,12.5,1,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-add-on-power-optimizer-datasheet.pdf'),
                        ('P','P505',505,14.0,1,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-add-on-power-optimizer-datasheet.pdf'),
                        ('P','P700',700,10.1,2,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-commercial-add-on-power-optimizer-datasheet.pdf'),
                        ('P','P800',800,12.5,2,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-commercial-add-on-power-optimizer-datasheet.pdf'),
                        ('P','P850',850,14.1,2,0,8,25,17550,20000,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-commercial-add-on-power-optimizer-datasheet.pdf'),
                        ('P','P950',950,14.1,2,0,8,25,20300,23000,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-commercial-add-on-power-optimizer-datasheet.pdf'),
                        ('C','C651U',650,20.0,1,0,13,57,15000,30000,0,'SE33.3K,SE40K,SE50K,SE66.6K,SE80K,SE100K,SE120K','https://knowledge-center.solaredge.com/sites/kc/files/se-c-series-commerical-power-optimizer-for-rooftops-datasheet-nam.pdf'),
                        ('H','H1300',1300,15.0,2,1250,8,25,30000,40000,5,'TerraMax,SE330K','https://knowledge-center.solaredge.com/sites/kc/files/se-terramax-inverter-and-h1300-power-optimizer-datasheet-eng.pdf'),
                        ('H','H1500',1500,20.0,2,1250,8,25,30000,40000,5,'TerraMax,SE330K','https://knowledge-center.solaredge.com/sites/kc/files/se-h1500-power-optimizer-datasheet-nam.pdf')";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies the 2026 SQLite databases from the plugin bundle into their
        /// %LocalAppData%\LEAFAutomation\BranchPlugin\ runtime storage locations if
        /// they are not already present.
        /// </summary>
        private void CopyDev2026Databases()
        {
            // Copies each bundled 2026 file only when the destination is missing, and never
            // overwrites. It runs after the database steps have set their connection strings, so a
            // file copied here is picked up only on the next start.
            try
            {
                var appDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    APP_DATA_COMPANY_NAME,
                    APP_DATA_PRODUCT_NAME);
                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var dataDir = Path.Combine(pluginDir, "Data");

                var dbFiles = new[]
                {
                    "inverter_database_2026.db",
                    "pv_modules_2026.db"
                };

                foreach (var dbName in dbFiles)
                {
                    var src = Path.Combine(dataDir, dbName);
                    var dst = Path.Combine(appDataDir, dbName);
                    if (File.Exists(src) && !File.Exists(dst))
                    {
                        File.Copy(src, dst);
                    }
                }
            }
            catch
            {
                // Best-effort; failures are non-fatal
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            // Sends the exception with is_terminating set to "True" or "False"; an object that is
            // not an Exception is ignored.
            if (ex != null) Telemetry.TrackException(ex, "AppDomain.UnhandledException", new System.Collections.Generic.Dictionary<string, string>
            {
                { "is_terminating", e.IsTerminating.ToString() }
            });
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Reports the exception, then marks it observed, just like the handler that Initialize
            // installs.
            Telemetry.TrackException(e.Exception, "TaskScheduler.UnobservedTaskException");
            e.SetObserved();
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Telemetry.TrackException(e.Exception, "WinForms.ThreadException");
        }

        /// <summary>
        /// Entry point exported by accore.dll, used here to queue AutoLISP expressions. Callers
        /// pass the expression text encoded by UnicodeEncoding.
        /// </summary>
        [DllImport("accore.dll", EntryPoint = "ads_queueexpr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ads_queueexpr(byte[] command);

        // Set by the process-name scan so the rest of this plugin can
        // branch on headless (accoreconsole) hosts.
        internal static bool IsHeadless { get; private set; }

        // Headless hosts skip the settings load.
        static App()
        {
            // Runs before Initialize and before any static member is used. Under accoreconsole the
            // inverter dictionary is never built, so GetInveterDict returns null there.
            if (DetectHeadless())
            {
                IsHeadless = true;
                return; // skip settings load
            }

            // The empty dictionary is stored first, so a failed or empty settings read still
            // leaves a usable empty dictionary.
            InitInverterDict();
            InitStaticSettings();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InitInverterDict()
        {
            SetInveterDict(new System.Collections.Generic.Dictionary<string, StringSizeForm.InverterData>());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InitStaticSettings()
        {
            try
            {
                // An empty setting keeps the empty dictionary. The JSON text null deserializes to
                // null and is replaced by an empty dictionary, and a parse error shows a dialog
                // while the empty one stays in place.
                string inverterListStr = ObteVio.Properties.Settings.Default.LocalInverterList;
                if (!string.IsNullOrEmpty(inverterListStr))
                {
                    var deserialized = JsonConvert.DeserializeObject<Dictionary<string, StringSizeForm.InverterData>>(inverterListStr);
                    SetInveterDict(deserialized ?? new Dictionary<string, StringSizeForm.InverterData>());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ObteVio static initialization failed:\n\n{ex.GetType().Name}: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}\n\nInner Exception:\n{ex.InnerException?.Message}", "ObteVio Static Init Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static bool DetectHeadless()
        {
            try
            {
                // Matches any process name that contains accoreconsole, ignoring case. If the
                // process query throws, the host is treated as interactive.
                string proc = Process.GetCurrentProcess().ProcessName ?? string.Empty;
                return proc.IndexOf("accoreconsole", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Static handler that resolves missing sub-dependencies (Newtonsoft.Json etc.)
        /// by searching the plugin folder.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Resolves only a fixed allow-list, by simple name alone: a request for any version of
            // a listed assembly gets the DLL of that name in the plugin folder. Every other name
            // returns null, so the runtime continues its normal failure path.
            var requested = new AssemblyName(args.Name);
            string name = requested.Name;
            var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var assemblyVersion = requested.Version;

            if (name.Equals("System.Collections.Immutable", StringComparison.OrdinalIgnoreCase))
            {
                return FindLoadedAssembly(name, assemblyVersion);
            }

            string[] managedAssemblies =
            {
                "System.Memory", "System.Buffers", "System.Numerics.Vectors", "System.Runtime.CompilerServices.Unsafe",
                "UglyToad.PdfPig", "UglyToad.PdfPig.Core", "UglyToad.PdfPig.Tokens",
                "UglyToad.PdfPig.Fonts", "UglyToad.PdfPig.Tokenization",
                "Google.Api.CommonProtos", "Google.Api.Gax", "Google.Api.Gax.Grpc", "Google.Apis", "Google.Apis.Auth",
                "Google.Apis.Core", "Google.Cloud.Logging.Type", "Google.Cloud.Logging.V2", "Google.Protobuf", "Grpc.Auth",
                "Grpc.Core", "Grpc.Core.Api", "Grpc.Net.Client", "Grpc.Net.Common", "Microsoft.Extensions.Logging.Abstractions", "Newtonsoft.Json"
            };

            bool isManaged = false;
            foreach (var candidate in managedAssemblies)
            {
                if (name.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                {
                    isManaged = true;
                    break;
                }
            }

            if (!isManaged) return null;

            var managedPath = Path.Combine(pluginDir, name + ".dll");
            return TryLoadPluginAssembly(managedPath);
        }

        private static void PreloadImmutableDependencies(string pluginDir)
        {
            if (string.IsNullOrWhiteSpace(pluginDir))
            {
                return;
            }

            TryPreloadImmutable(Path.Combine(pluginDir, "ILGPU", "System.Collections.Immutable.dll"), new Version(7, 0, 0, 0));
            TryPreloadImmutable(Path.Combine(pluginDir, "System.Collections.Immutable.dll"), new Version(8, 0, 0, 0));
        }

        private static void TryPreloadImmutable(string assemblyPath, Version expectedVersion)
        {
            try
            {
                if (FindLoadedAssembly("System.Collections.Immutable", expectedVersion) != null)
                {
                    return;
                }

                if (!File.Exists(assemblyPath))
                {
                    return;
                }

                var version = AssemblyName.GetAssemblyName(assemblyPath).Version;
                if (version != expectedVersion)
                {
                    return;
                }

                Assembly.LoadFrom(assemblyPath);
            }
            catch
            {
                // Probing/resolve fallbacks still apply if preload fails.
            }
        }

        private static Assembly FindLoadedAssembly(string assemblyName, Version version)
        {
            // Returns the first loaded assembly whose simple name matches, ignoring case, and
            // whose version is exactly equal. A null or blank name, or a null version, returns
            // null.
            if (string.IsNullOrWhiteSpace(assemblyName) || version == null)
            {
                return null;
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var loadedName = assembly.GetName();
                if (loadedName.Name.Equals(assemblyName, StringComparison.OrdinalIgnoreCase) &&
                    loadedName.Version == version)
                {
                    return assembly;
                }
            }

            return null;
        }

        private static Assembly TryLoadPluginAssembly(string assemblyPath)
        {
            // The static flag is set around LoadFrom, so a nested resolve raised during this load
            // returns null instead of recursing. The finally clears the flag even when LoadFrom
            // throws, and a throw returns null.
            if (_isResolvingPluginAssembly || string.IsNullOrWhiteSpace(assemblyPath))
            {
                return null;
            }

            if (File.Exists(assemblyPath))
            {
                try
                {
                    _isResolvingPluginAssembly = true;
                    return Assembly.LoadFrom(assemblyPath);
                }
                catch
                {
                    return null;
                }
                finally
                {
                    _isResolvingPluginAssembly = false;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs for every exception thrown in the process, caught or not, so it filters before
        /// doing any work. Exceptions whose Source names Stringer or RalreLio are tracked under
        /// their own label. Other exceptions are tracked only when their stack trace, source or
        /// declaring type mentions ObteVio or Test1.
        /// </summary>
        private static void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            // Prevent re-entrant logging from the telemetry path itself.
            if (_isLoggingException) return;

            // Skip thread aborts, cancellations, disposed objects
            if (e.Exception is ThreadAbortException ||
                e.Exception is OperationCanceledException ||
                e.Exception is ObjectDisposedException)
            {
                return;
            }

            // Null stack trace, source or declaring type become empty strings, so the Contains
            // checks below cannot throw.
            var stackTrace = e.Exception.StackTrace ?? string.Empty;
            var source = e.Exception.Source ?? string.Empty;
            var targetSiteType = e.Exception.TargetSite?.DeclaringType?.FullName ?? string.Empty;
            if (source.Contains("Stringer") || source.Contains("RalreLio") || source.Contains("RalreLioOld") || stackTrace.Contains("RalreLioOld"))
            {
                try
                {
                    // The flag is set before tracking and cleared in finally, so an exception
                    // thrown inside telemetry is ignored by this handler instead of looping.
                    _isLoggingException = true;
                    // A Source or stack trace containing RalreLioOld gives
                    // FirstChanceException.RalreLioOld. A Source of "RalreLio" or "Stringer" gives
                    // FirstChanceException.Stringer.
                    var prefix = source.Contains("RalreLioOld") || stackTrace.Contains("RalreLioOld")
                        ? "FirstChanceException.RalreLioOld"
                        : "FirstChanceException.Stringer";
                    Telemetry.TrackException(e.Exception, prefix);
                }
                finally
                {
                    _isLoggingException = false;
                }
                return;
            }

            // An exception counts as coming from the plugin when ObteVio or Test1 appears in its
            // stack trace, source, or declaring type; other first-chance exceptions are ignored.
            bool fromPlugin = stackTrace.Contains("ObteVio") || stackTrace.Contains("Test1") ||
                              source.Contains("ObteVio") || source.Contains("ObteVio") ||
                              targetSiteType.Contains("ObteVio") || targetSiteType.Contains("Test1");

            if (fromPlugin)
            {
                try
                {
                    _isLoggingException = true;
                    Telemetry.TrackException(e.Exception, "FirstChanceException");
                }
                finally
                {
                    _isLoggingException = false;
                }
            }
        }
    }
}
