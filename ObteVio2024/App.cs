/*
 * Hooks the plugin into AutoCAD's load and unload cycle. The static constructor and Initialize
 * first check whether the host is the console runner, then register assembly resolution and crash
 * reporting, set up the command gate and prepare the per-user SQLite databases; Terminate saves
 * settings and shuts the services down. Initialize runs most of its setup through
 * RunOptionalInitStep, so a failing step is reported and the later steps still run. One-shot
 * Application.Idle handlers hold back ribbon, wizard and update work until AutoCAD can take it.
 * Shared state lives in static fields: form and dictionary backings, connection strings that the
 * Initialize*Database methods set, and guard flags that stop handlers from being installed twice
 * or from re-entering.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices.Core;

using Exception = System.Exception;
using System.Diagnostics;
using System.Linq;

using Newtonsoft.Json;
using ObteVio.Properties;
using Autodesk.AutoCAD.DatabaseServices;
using Test1.Telemetry;
using System.Data.SQLite;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace ObteVio
{
    public partial class App : IExtensionApplication
    {
        // a random big double
        public static double gBigDistance = 1.0e12;
        // min and max tolerance
        public static Tolerance gPrecisionDistanceTolerance = new Tolerance(0.01, 0.01);

        /// <summary>
        /// Resolves to LocalApplicationData plus the two constant folder names. The database
        /// initializers build the same path from the instance fields below, which hold equal
        /// values, so both paths lead to one folder.
        /// </summary>
        public static string HardwareDataDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         APP_DATA_COMPANY, APP_DATA_PRODUCT);

        public const string APP_DATA_COMPANY = "QuavaVik";
        public const string APP_DATA_PRODUCT = "BranchPlugin";
        /// <summary>
        /// Instance copies of the two constants, used by every Initialize*Database method and
        /// CopyDev2026Databases; changing one pair without the other would split the user data
        /// across two folders.
        /// </summary>
        public readonly string APP_DATA_COMPANY_NAME = "QuavaVik";
        public readonly string APP_DATA_PRODUCT_NAME = "BranchPlugin";

        // queues a LISP expression for AutoCAD to evaluate
        [DllImport("accore.dll", EntryPoint = "ads_queueexpr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ads_queueexpr(byte[] command);

        // document event handler
        public static DocumentEventHandler gDocumentEventHandler = null;

        // Keep these static fields for compatibility, but back them with
        // method-access guards so the JIT cannot fold a stale static-field
        // null into commands that are already running.
        private static object _gStringHomerunExportForm = null;
        private static object _gInverterBalancingForm = null;
        /// <summary>
        /// Set once under _targetInvocationDiagnosticsLock, so the TargetInvocationException
        /// FirstChanceException handler is attached at most once per AppDomain.
        /// </summary>
        private static bool _targetInvocationDiagnosticsInstalled;
        private static readonly object _targetInvocationDiagnosticsLock = new object();
        /// <summary>
        /// Keys built from the exception type's full name and message, already reported by the
        /// TargetInvocationException handler; each distinct pair is logged once per session, with
        /// access guarded by the same lock.
        /// </summary>
        private static readonly HashSet<string> _reportedTargetInvocationDiagnostics =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Reads through an 'as' cast, so a null or differently typed backing value yields null
        /// instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StringHomerunExportForm GetStringHomerunExportForm() => _gStringHomerunExportForm as StringHomerunExportForm;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetStringHomerunExportForm(StringHomerunExportForm value) => _gStringHomerunExportForm = value;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static InverterBalancingForm GetInverterBalancingForm() => _gInverterBalancingForm as InverterBalancingForm;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetInverterBalancingForm(InverterBalancingForm value) => _gInverterBalancingForm = value;

        // inverter list
        public static List<Inverter> gInverterList = new List<Inverter>();
        // list of all of the L2 Collectors
        public static List<Inverter> gL2CollectorList = new List<Inverter>();
        // cable dictionary keyed by block, value is cable list
        public static Dictionary<string, List<Cable>> gCableDictionary = null;
        // tag drawing dictionary keyed by inverter, value is list of members
        public static Dictionary<string, List<Cable>> gTagDictionary = null;
        // color change counter
        public static int mColorCtr = 1;

        /// <summary>
        /// Assigned to ServicePointManager.SecurityProtocol late in Initialize, which limits
        /// connections made through that stack to TLS 1.2 and 1.3 from then on.
        /// </summary>
        public static SecurityProtocolType AllowedSecurityProtocols =>
            SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        /// <summary>
        /// Starts null. The static constructor replaces it with an empty dictionary and then with
        /// the saved one, unless the host is headless; in that case GetInveterDict returns null
        /// until something calls SetInveterDict.
        /// </summary>
        private static object _inveterDictBacking = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<string, StringSizeForm.InverterData> GetInveterDict() => _inveterDictBacking as Dictionary<string, StringSizeForm.InverterData>;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetInveterDict(Dictionary<string, StringSizeForm.InverterData> value) => _inveterDictBacking = value;

        // inverter database connection string - path to the database file
        public static string inverterDbConnectionString = null;

        // paragon2 databse
        public static string panelDbConnectionString = null;
        /// <summary>
        /// Set by InitializePanelDatabase only when a legacy module file exists and differs from
        /// the file chosen as the main module database; otherwise null.
        /// </summary>
        public static string legacyPanelDbConnectionString = null;

        // optimizer database connection string
        public static string optimizerDbConnectionString = null;

        /// <summary>
        /// True only after LoadMenu finds the menu file and queues its load; it is sent as
        /// ribbon_loaded in the plugin_loaded telemetry event.
        /// </summary>
        private bool _menuLoaded = false;
        /// <summary>
        /// Set after InstallBranchSurfaceGate attaches its lock-mode handler. The installer returns
        /// early once it is set, and Terminate detaches the handler only when it is set.
        /// </summary>
        private static bool _branchSurfaceGateInstalled;
        /// <summary>
        /// Command names gathered from the assembly's command classes; the lock-mode handler passes
        /// them to BranchSurfaceGate.IsBlocked for each starting command.
        /// </summary>
        private static ISet<string> _branchCommandNames;
        /// <summary>
        /// Normalized names of commands already announced as blocked, so the explanatory line
        /// prints once per command per session; the comparer ignores case.
        /// </summary>
        private static readonly HashSet<string> _reportedBlockedCommands = new (StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts the handler constructions TryGetDocumentEvents has tried. When it reaches
        /// MaxDocumentEventsAttempts, no more attempts are made for the rest of the session.
        /// </summary>
        private static int _documentEventsAttempts;
        private const int MaxDocumentEventsAttempts = 8;

        /// <summary>
        /// Set while CurrentDomain_FirstChanceException reports, so exceptions raised inside the
        /// telemetry call return early instead of recursing. The flag is one static value shared by
        /// all threads, so exceptions on other threads are skipped during that window too.
        /// </summary>
        private static volatile bool _isLoggingException;

        /// <summary>
        /// Set in the static constructor and again in Initialize. Both use DetectHeadless, so
        /// within one process they agree.
        /// </summary>
        internal static bool IsHeadless { get; private set; }

        // Imported from the former accoreconsole runner without taking a
        // project dependency on the engine: LDE could not build that bridge
        // or copy its resource DLL next to the AutoCAD plugin.
        private static bool DetectHeadless()
        {
            // Matches any process whose name contains accoreconsole, in any case; a failure while
            // reading the process name counts as not headless.
            try
            {
                return Process.GetCurrentProcess().ProcessName.IndexOf(
                    "accoreconsole", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs once, before the first use of a static member or the first instance. Under the
        /// console host it returns before reading settings, so the inverter dictionary backing
        /// stays null and static init never shows a dialog.
        /// </summary>
        static App()
        {
            if (DetectHeadless())
            {
                IsHeadless = true;
                return;
            }
            // An empty dictionary goes in first, so a failure while reading settings below still
            // leaves a usable value.
            InitInverterDict();
            InitStaticSettings();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitInverterDict()
        {
            SetInveterDict(new Dictionary<string, StringSizeForm.InverterData>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitStaticSettings()
        {
            try
            {
                // Deserialize inverter database from settings
                string serializedDict = Settings.Default.LocalInverterList;
                // An empty setting keeps the empty dictionary. The JSON literal null deserializes
                // to null and falls back to a new dictionary; Terminate writes exactly that
                // literal when the dictionary was never set.
                if (!string.IsNullOrEmpty(serializedDict))
                {
                    SetInveterDict(JsonConvert.DeserializeObject<Dictionary<string, StringSizeForm.InverterData>>(serializedDict)
                                   ?? new Dictionary<string, StringSizeForm.InverterData>());
                }
            }
            catch (Exception ex)
            {
                // The failure is shown but not rethrown. A throw out of a static constructor would
                // make every later use of App fail with TypeInitializationException.
                MessageBox.Show($"ObteVio static initialization failed:\n\n" +
                               $"{ex.GetType().Name}: {ex.Message}\n\n" +
                               $"Stack Trace:\n{ex.StackTrace}\n\n" +
                               $"Inner Exception:\n{ex.InnerException?.Message}",
                               "ObteVio Static Init Error",
                               MessageBoxButtons.OK,
                               MessageBoxIcon.Error);
            }
        }



        /// <summary>
        /// AutoCAD calls this when the extension loads. The resolver install and code-page
        /// registration at the top run for both the console host and interactive sessions, before
        /// either path loads further assemblies.
        /// </summary>
        public void Initialize()
        {
            ScriptHostPlugin.ScriptHostBootstrap.InstallResolver();
            ExportEncodingRegistration.RegisterCodePages();

            // Evaluated again here rather than taken from the static constructor, so both paths
            // below act on a fresh result.
            IsHeadless = DetectHeadless();
            if (IsHeadless)
            {
                // Console host path. The gate's subscription callback reads the current state
                // without reloading stored tokens. Only assembly loading and the script host start
                // happen here; no menus, databases, dialogs or Idle handlers are set up.
                BranchSurfaceGate.Initialize(
                    headless: true,
                    automation: IsAutomationContext,
                    () => Auth0Service.HasActiveSubscription);
                try
                {
                    string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Exact System.Collections.Immutable versions must be loaded before the
                    // resolver is attached, because the resolver answers that name only with an
                    // already-loaded copy.
                    PreloadImmutableDependencies(root);
                    string newton = Path.Combine(root, "Newtonsoft.Json.dll");
                    if (File.Exists(newton)) { try { Assembly.LoadFrom(newton); } catch { } }
                    AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                }
                catch { }

                // The script host start is wrapped so that a failure is only reported and
                // Initialize still returns normally.
                RunOptionalInitStep("Initialize", ObteVio.ScriptHostPlugin.ScriptHostBootstrap.Initialize);
                return;
            }

            try
            {
                // CleanupOldFiles and ClearPendingVersionIfCurrent catch their own errors, so
                // neither can abort the rest of Initialize.
                CustomerDwgStartupDialogPolicy.ApplyConfiguredStartupSuppression();
                CleanupOldFiles();
                ClearPendingVersionIfCurrent();


                // Path to the plugin directory
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Same order as the console path: the exact Immutable versions load before
                // OnAssemblyResolve is attached.
                PreloadImmutableDependencies(pluginDir);

                // Assembly check for Newtonsoft.Json
                string assemblyPath = Path.Combine(pluginDir, "Newtonsoft.Json.dll");
                // A failure to load the bundled copy is ignored; OnAssemblyResolve can still
                // supply the assembly later, when it is requested by name.
                if (File.Exists(assemblyPath))
                {
                    try
                    {
                        Assembly.LoadFrom(assemblyPath);
                    }
                    catch (Exception)
                    {
                        // if failing still allow to run
                    }
                }

                // Register custom assembly resolver for nested dependencies
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

                // Attached before the crash handlers, so reflection wrappers thrown during the
                // rest of startup are already logged.
                InstallTargetInvocationDiagnostics();

                // Handlers fire in subscription order, so these three run before the telemetry
                // handlers that InitializeAppInsights attaches to the same events later.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                    try
                    {
                        // ExceptionObject can be something other than an Exception when non-CLS
                        // code throws; such objects are ignored.
                        Exception ex = e.ExceptionObject as Exception;
                        if (ex == null) return;
                        ex = UnwrapException(ex);

                        // Never block: a modal MessageBox here would hang headless / accoreconsole
                        // (IsTerminating is nearly always true for fatal AppDomain errors). Telemetry + log,
                        // then let the host decide — throwing from this handler has no effect.
                        if (IsAutomationContext)
                        {
                            ReportUnhandledErrorNonBlocking("Unhandled error", ex);
                        }
                        else
                        {
                            // In interactive sessions a modal box shows the type and message of
                            // the unwrapped exception.
                            MessageBox.Show(
                                "Branch hit an unhandled error and would have crashed AutoCAD.\n\n" +
                                ex.GetType().Name + ": " + ex.Message + "\n\n" +
                                "Your drawing is likely intact - save a copy before continuing, and report this bug with the drawing and exception text.",
                                "Branch - Unhandled error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    }
                    catch { }
                };

                // Raised when a faulted task is collected without anyone reading its exception.
                TaskScheduler.UnobservedTaskException += (s, e) => {
                    try
                    {
                        Exception ex = UnwrapException(e.Exception);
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
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                        }
                        // Reached only if the report above did not throw. The telemetry handler
                        // attached later also marks the exception as observed.
                        e.SetObserved();
                    }
                    catch { }
                };

                // Receives exceptions only while WinForms runs in CatchException mode, which
                // InitializeAppInsights requests through TrySetUnhandledExceptionMode.
                System.Windows.Forms.Application.ThreadException += (s, e) => {
                    try
                    {
                        Exception ex = UnwrapException(e.Exception);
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
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    }
                    catch { }
                };

                // Preload helper assemblies that ListBox needs during form constructions
                {
                    // Each helper loads only if its file is present, and each load failure is
                    // ignored on its own, so one missing file does not skip the rest.
                    string[] helpers = { "System.Security.Permissions.dll", "System.Security.Cryptography.ProtectedData.dll", "System.Configuration.ConfigurationManager.dll", "Microsoft.ApplicationInsights.dll" };
                    foreach (var h in helpers)
                    {
                        string p = Path.Combine(pluginDir, h);
                        if (File.Exists(p)) { try { Assembly.LoadFrom(p); } catch { } }
                    }
                }
                // The subscription callback reloads persisted tokens on every call, so a login
                // finished after load is still seen. Enabled is read right after this call, so the
                // gate must be initialized first.
                BranchSurfaceGate.Initialize(
                    headless: IsHeadless,
                    automation: IsAutomationContext,
                    () =>
                    {
                        // Picks up a Branch entitlement stored by the Studio/Auth0 login after the
                        // plugin loaded this session
                        Auth0Service.ReloadPersistedTokens();
                        return Auth0Service.HasActiveSubscription;
                    });
                // When the gate is off, commands are stopped at lock time through the
                // DocumentLockModeChanged handler rather than being hidden.
                if (!BranchSurfaceGate.Enabled)
                {
                    InstallBranchSurfaceGate();
                }

                // Points the three LayerProfileHook delegates at DesignProfileManager, so callers
                // of the hook resolve layers through the active design profile.
                LayerProfileHook.ResolveLayerName = DesignProfileManager.ResolveLayerName;
                LayerProfileHook.HasActiveProfile = DesignProfileManager.HasActiveProfile;
                LayerProfileHook.IsLayerInActiveProfile = DesignProfileManager.IsLayerInActiveProfile;

                // Telemetry is set up before the other optional steps, so failures those steps
                // report have an instance to go to.
                RunOptionalInitStep("InitializeAppInsights", InitializeAppInsights);
                if (!BranchSurfaceGate.Enabled)
                {
                    RunOptionalInitStep("BranchSurfacesHiddenTelemetry", () =>
                    {
                        Test1.Telemetry.Telemetry.TrackEvent("branch_surfaces_hidden");
                    });
                }
                RunOptionalInitStep("Initialize", ObteVio.ScriptHostPlugin.ScriptHostBootstrap.Initialize);
                RunOptionalInitStep("DrawingPerformanceOptimizer", DrawingPerformanceOptimizer.Initialize);
                // Each database step sets its connection string only if it gets that far. A throw
                // leaves that string null while the other steps still run.
                RunOptionalInitStep("InitializeInverterDatabase", InitializeInverterDatabase);
                RunOptionalInitStep("InitializePanelDatabase", InitializePanelDatabase);
                RunOptionalInitStep("InitializeOptimizerDatabase", InitializeOptimizerDatabase);
                RunOptionalInitStep("CopyDev2026Databases", CopyDev2026Databases);
                // With the gate off, the document event handler is not built; TryGetDocumentEvents
                // also returns null in that state.
                if (BranchSurfaceGate.Enabled)
                {
                    RunOptionalInitStep("DocumentEventHandler", () =>
                    {
                        gDocumentEventHandler = new DocumentEventHandler();
                    });
                }
                RunOptionalInitStep("AutoCadWebBridge", () =>
                {
                    AutoCadWebBridge.AutoCadHostBridgeService.Current.Start();
                });

                // Process-wide setting that applies to connections made through
                // ServicePointManager after this line.
                ServicePointManager.SecurityProtocol = AllowedSecurityProtocols;

                if (BranchSurfaceGate.Enabled)
                {
                    // LoadMenu only queues LISP expressions, so a true result means the menu file
                    // was found and its load was queued.
                    RunOptionalInitStep("LoadMenu", () =>
                    {
                        _menuLoaded = LoadMenu();
                    });
                }

                // Install the Pvcase ribbon (PVCASETOOLBAR) once edit-time is
                // stable, not during plugin load. Touching the WSCURRENT
                // workspace while AutoCAD is still loading produced a smeared
                // ribbon in some sessions; do it at Application.Idle instead.
                if (BranchSurfaceGate.Enabled)
                {
                    // One-shot: the handler unsubscribes itself on the first Idle event.
                    Application.Idle += OnFirstIdle_InstallPvcaseRibbon;
                }

                // Fire plugin_loaded telemetry once.
                Test1.Telemetry.Telemetry.TrackEvent("plugin_loaded", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "ribbon_loaded", _menuLoaded.ToString() },
                    { "first_run", (!ObteVio.Properties.Settings.Default.CompletedSetup).ToString() },
                });

                // First-run wizard: defer until the active dynamic dashboard has finished
                // opening. The dashboard/profile flow is the primary customer startup surface.
                if (BranchSurfaceGate.Enabled && !ObteVio.Properties.Settings.Default.CompletedSetup)
                {
                    // Subscribed only when the gate is on and setup is not yet complete; the
                    // handler itself also skips under automation and waits for any welcome screen.
                    Application.Idle += OnFirstIdle_ShowSetupWizard;
                }

                // Background update check — once per session on first Idle event.
                Application.Idle += OnFirstIdle_UpdateCheck;
            }
            catch (Exception ex)
            {
                // Writes a timestamped error note to the temp folder before showing the box; a
                // failure of that write is ignored, so the message still appears.
                try
                {
                    File.WriteAllText(
                        Path.Combine(System.IO.Path.GetTempPath(), "branch-init-error.txt"),
                        $"{System.DateTime.UtcNow:O}\n{ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\nInner: {ex.InnerException}");
                }
                catch { }
                MessageBox.Show($"ObteVio failed to initialize:\n\n" +
                               $"{ex.GetType().Name}: {ex.Message}\n\n" +
                               $"Stack Trace:\n{ex.StackTrace}\n\n" +
                               $"Inner Exception:\n{ex.InnerException?.Message}",
                               "ObteVio Initialization Error",
                               MessageBoxButtons.OK,
                               MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the shared document event handler when it is first needed. It returns null when
        /// the gate is off, when no document is active or when the attempt limit has been reached;
        /// otherwise it returns the existing handler or a new one. Example: with no active
        /// document, calls return null without using an attempt, and after eight failed
        /// constructions every later call returns null.
        /// </summary>
        internal static DocumentEventHandler TryGetDocumentEvents()
        {
            if (!BranchSurfaceGate.Enabled) return null;

            var existing = gDocumentEventHandler;
            if (existing != null) return existing;

            if (_documentEventsAttempts >= MaxDocumentEventsAttempts) return null;
            // DocumentEventHandler peeks MdiActiveDocument at ctor, so [Initialize] blew up on the
            // very first command of most sessions. Defer the attempt to the first public command,
            // and retry a bounded number of times — the active doc can be null or the constructor
            // can still throw early in startup, and we don't want to hang hooks off a doc that
            // isn't there yet.
            if (Application.DocumentManager.MdiActiveDocument == null) return null;

            // The attempt is counted before construction, so a constructor that throws still uses
            // up one of the MaxDocumentEventsAttempts tries.
            _documentEventsAttempts++;
            try
            {
                gDocumentEventHandler = new DocumentEventHandler();
            }
            catch (Exception ex)
            {
                Test1.Telemetry.Telemetry.TrackExceptionNoThrow(ex, "App.TryGetDocumentEvents");
            }

            // Null here when the constructor threw; a later call may try again while attempts
            // remain.
            return gDocumentEventHandler;
        }

        /// <summary>
        /// End-customer, non-headless runtime: AutoCAD must not fall back to
        /// the public workspace or expose Studio-only command surfaces.
        /// </summary>
        private static void InstallBranchSurfaceGate()
        {
            // Stops a second subscription. The flag is set only after the handler is attached, so
            // a throw before that point lets a later call try again.
            if (_branchSurfaceGateInstalled) return;

            var commandTypes = new List<Type>();
            // Command classes are declared as assembly-level CommandClassAttribute entries, whose
            // first constructor argument is the class Type.
            foreach (var attr in Assembly.GetExecutingAssembly().CustomAttributes)
            {
                if (attr.AttributeType == typeof(CommandClassAttribute))
                {
                    // The null-forgiving operator only silences the nullable warning; it does not
                    // check the value.
                    commandTypes.Add((Type)attr.ConstructorArguments[0].Value!);
                }
            }
            _branchCommandNames = BranchSurfaceGate.BranchCommandNames(commandTypes);

            var dm = Application.DocumentManager;
            // DocumentLockModeChanged fires as a command locks the document, which is the point
            // where the command can still be vetoed before it runs.
            dm.DocumentLockModeChanged += OnBranchDocumentLockModeChanged;
            _branchSurfaceGateInstalled = true;

            // Unloading the partial menu is treated as optional; a failure is reported and
            // installation goes on.
            RunOptionalInitStep("HideBranchMenu", () => Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu("ObteVio.cuix"));

            // Do not call Editor from plugin startup: ZALLETOR can be invoked while
            // AutoCAD is still loading. Idle sends a plain message once edit-time is ready
            // (Studio palette is not auto-shown — keeps plugin load stable).
            if (Application.DocumentManager.MdiActiveDocument == null)
            {
                // With no document yet, the message waits for Idle. Otherwise it is written at
                // once, and the handler's removal of an Idle subscription that was never made does
                // nothing.
                Application.Idle += OnIdle_StudioStartupMessage;
            }
            else
            {
                OnIdle_StudioStartupMessage(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stays subscribed across Idle events until an editor exists, then unsubscribes and prints
        /// the message once. Terminate also unsubscribes it in case no document ever opened.
        /// </summary>
        private static void OnIdle_StudioStartupMessage(object sender, EventArgs e)
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            Application.Idle -= OnIdle_StudioStartupMessage;
            ed.WriteMessage(
                "\nLeaf Automation: type ZALLETOR to open Studio. Branch design tools need a Branch subscription.");
        }

        /// <summary>
        /// Vetoes the starting command when BranchSurfaceGate.IsBlocked says so for the current
        /// gate state; allowed commands return untouched. GlobalCommandName is read inside the try,
        /// so a failure there reaches the fail-closed catch with a null name.
        /// </summary>
        private static void OnBranchDocumentLockModeChanged(
            object? sender,
            DocumentLockModeChangedEventArgs e)
        {
            string commandName = null;
            try
            {
                commandName = e.GlobalCommandName;
                if (!BranchSurfaceGate.IsBlocked(
                    commandName, _branchCommandNames, BranchSurfaceGate.Enabled))
                {
                    return;
                }

                // The veto comes before the message, so a failure while writing the message cannot
                // let the command through; the catch would veto it again anyway unless it is a
                // Studio command.
                e.Veto();
                // HashSet.Add returns false for a name already seen, so repeated attempts at the
                // same command stay silent.
                if (_reportedBlockedCommands.Add(
                    BranchSurfaceGate.NormalizeCommandName(commandName)))
                {
                    e.Document?.Editor?.WriteMessage(
                        "\nThis is a Branch design command. It needs a Branch " +
                        "subscription. Type ZALLETOR for QuavaVik Studio.");
                }
            }
            catch
            {
                // An event handler must never rethrow into AutoCAD's native
                // startup stack. Keep Studio workbench commands available and
                // fail closed for any Branch-owned command.
                if (!BranchSurfaceGate.IsStudioCommand(commandName))
                {
                    try { e.Veto(); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs one startup step and turns any exception into a telemetry report tagged
        /// App.Initialize plus the step name, so the caller continues with its next step. Whatever
        /// the step changed before it threw is not undone.
        /// </summary>
        internal static void RunOptionalInitStep(string stepName, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                // Telemetry must not block Studio/Branch startup.
                Test1.Telemetry.Telemetry.TrackExceptionNoThrow(ex, "App.Initialize." + stepName);
            }
        }

        /// <summary>
        /// Attaches one process-wide FirstChanceException handler that logs the real cause behind
        /// each TargetInvocationException. Each distinct inner type and message pair is appended to
        /// a log under LocalApplicationData once per session. Only pairs whose stack
        /// TargetInvocationLog.IsPluginOriginated accepts are also traced and echoed on the command
        /// line.
        /// </summary>
        private static void InstallTargetInvocationDiagnostics()
        {
            // TargetInvocationException is the generic reflection wrapper.
            // The global handler is intentionally not limited to one plugin
            // namespace: AutoCAD Map/Civil entrypoints can also carry a
            // Branch button click, and the inner NullReferenceException is
            // what tells us which assembly actually failed.
            lock (_targetInvocationDiagnosticsLock)
            {
                // Checking and setting the flag under the lock means concurrent callers attach the
                // handler only once.
                if (_targetInvocationDiagnosticsInstalled) return;
                _targetInvocationDiagnosticsInstalled = true;
            }

            AppDomain.CurrentDomain.FirstChanceException +=
            static (s, e) =>
            {
                // FirstChanceException fires for every throw, including exceptions caught later,
                // so anything that is not a reflection wrapper leaves at once.
                if (!( e.Exception is TargetInvocationException tie )) return;
                if (tie.InnerException == null) return;

                // The message text uses the fully unwrapped exception, while the origin test below
                // is given the direct inner exception.
                Exception inner = App.UnwrapException(tie.InnerException);
                bool ourFrame = TargetInvocationLog.IsPluginOriginated(
                    tie.InnerException, tie, TargetInvocationLog.PluginNamespacePrefixes);

                // Example: two NullReferenceExceptions with the same message share one key, so
                // only the first is reported, even when they come from different places.
                string key = inner.GetType().FullName + "|" + inner.Message;
                lock (_targetInvocationDiagnosticsLock)
                {
                    if (!_reportedTargetInvocationDiagnostics.Add(key)) return;
                }

                string message = "Leaf Solar TargetInvocationException inner: " +
                                 inner.GetType().Name + ": " + inner.Message;
                try
                {
                    // Appends the plugin assembly version, the unwrapped inner exception and the
                    // wrapper. A failed write is ignored so the steps below still run.
                    TargetInvocationLog.Append(
                        Path.Combine(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.LocalApplicationData),
                            "ObteVio", "diagnostics", "target-invocation.log"),
                        Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                        inner,
                        tie);
                }
                catch { }
                // Exceptions that did not originate in the plugin stay in the log only.
                if (!ourFrame) return;
                // The trace and the editor message are wrapped separately, so a failure in one
                // does not skip the other.
                try { System.Diagnostics.Trace.TraceError(
                    "[Leaf Solar] " + message + "\n" + inner.StackTrace); }
                catch { }
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument?.Editor?.WriteMessage("\n" + message);
                }
                catch { }
            };
        }

        /// <summary>
        /// Peels off reflection wrappers and single-item aggregate wrappers until neither applies.
        /// Example: a TargetInvocationException around an AggregateException holding one
        /// InvalidOperationException returns the InvalidOperationException; an AggregateException
        /// with two inner exceptions is returned as it is. A null argument yields a new Exception
        /// with the message unknown error, so callers can always read its type and message.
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
                if (ex is AggregateException agg &&
                    agg.InnerExceptions != null &&
                    agg.InnerExceptions.Count == 1)
                {
                    ex = agg.InnerExceptions[0];
                    continue;
                }
                break;
            }
            return ex ?? new Exception("unknown error");
        }

        /// <summary>
        /// Unsubscribes before starting the check, so the check runs once per session.
        /// </summary>
        private static void OnFirstIdle_UpdateCheck(object sender, EventArgs e)
        {
            Application.Idle -= OnFirstIdle_UpdateCheck;
            UpdateChecker.CheckInBackground();
        }

        private static void OnFirstIdle_InstallPvcaseRibbon(object sender, EventArgs e)
        {
            // One-shot Idle handler. Install the Pvcase ribbon tab.
            Application.Idle -= OnFirstIdle_InstallPvcaseRibbon;
            Pvcase.PvcaseRibbon.Install();
        }

        /// <summary>True when the BRANCH_AUTOMATION environment variable is set to 1.</summary>
        private static bool IsAutomationContext =>
            string.Equals(Environment.GetEnvironmentVariable("BRANCH_AUTOMATION"), "1", StringComparison.Ordinal);

        /// <summary>Non-modal channel used in automation: chat line + log + telemetry.</summary>
        private static void ReportUnhandledErrorNonBlocking(string channel, Exception ex)
        {
            // The editor line, the log file and telemetry are each tried on their own; one failing
            // output does not stop the next.
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Leaf Solar] {channel}: {ex.GetType().Name}: {ex.Message}\n");
            }
            catch { }
            try
            {
                // Appends rather than overwrites, so every error in a session is kept, each
                // stamped with a UTC round-trip timestamp and its channel.
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "branch-unhandled-errors.txt"),
                    $"{DateTime.UtcNow:O} [{channel}] {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            }
            catch { }
            try { Test1.Telemetry.Telemetry.TrackException(ex, "automation_" + channel); }
            catch { }
        }

        /// <summary>
        /// Unsubscribes at once, skips entirely under automation, and while a welcome screen is
        /// active re-subscribes itself so it runs on the first Idle after that screen closes. Each
        /// outcome is sent as a telemetry event, and any failure is swallowed.
        /// </summary>
        private static void OnFirstIdle_ShowSetupWizard(object sender, EventArgs e)
        {
            Application.Idle -= OnFirstIdle_ShowSetupWizard;
            if (IsAutomationContext)
            {
                Test1.Telemetry.Telemetry.TrackEvent("setup_wizard_suppressed_automation");
                return;
            }
            if (CustomerDwgWelcomeService.IsWelcomeActive)
            {
                CustomerDwgWelcomeService.RunWhenActiveWelcomeCloses(() =>
                {
                    Application.Idle += OnFirstIdle_ShowSetupWizard;
                });
                return;
            }
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("setup_wizard_shown");

                var dlg = new SetupWizardForm();
                // ShowModalDialog blocks until the wizard closes, so the flags read below hold the
                // user's final choice.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);

                // LaunchDemo is checked before OpenCuiAfterClose, so if both were set only the
                // demo outcome applies.
                if (dlg.LaunchDemo)
                {
                    Test1.Telemetry.Telemetry.TrackEvent("setup_wizard_completed", new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "outcome", "launch_demo" },
                    });
                    // Fire BRANCH to put the user straight into the help palette overview.
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // The trailing space in the command string acts as Enter. Without an active
                    // document the palette is toggled directly instead.
                    if (doc != null)
                        doc.SendStringToExecute("BRANCH ", true, false, false);
                    else
                        Palette.LeafPaletteSet.Toggle();
                }
                else if (dlg.OpenCuiAfterClose)
                {
                    Test1.Telemetry.Telemetry.TrackEvent("setup_wizard_completed", new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "outcome", "open_cui" },
                    });
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc?.SendStringToExecute("_CUI ", true, false, false);
                }
                else
                {
                    Test1.Telemetry.Telemetry.TrackEvent("setup_wizard_completed", new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "outcome", "skipped" },
                    });
                }
            }
            catch
            {
                // wizard is opt-out — never let a wizard failure break the plugin load
            }
        }

        /// <summary>
        /// Deletes *.old files from the plugin folder at each load. Each delete is tried separately
        /// so a locked file does not stop the rest, and any folder-level error is ignored.
        /// </summary>
        private void CleanupOldFiles()
        {
            try
            {
                // Clean up old backup files
                string exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (exeDir == null) return;
                foreach (var f in System.IO.Directory.GetFiles(exeDir, "*.old"))
                { try { System.IO.File.Delete(f); } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// Clears PendingVersion whenever it holds a value, then saves. No version comparison is
        /// made here, so any non-empty value is erased on load.
        /// </summary>
        private void ClearPendingVersionIfCurrent()
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.Default.PendingVersion)) return;
                Settings.Default.PendingVersion = "";
                Settings.Default.Save();
            }
            catch { }
        }

        /// <summary>
        /// Order: detach the gate and the idle message, stop the web bridge, save the inverter
        /// dictionary, restore the drawing optimizer, then stop telemetry last so the earlier steps
        /// can still report through it.
        /// </summary>
        void IExtensionApplication.Terminate()
        {
            Application.Idle -= OnIdle_StudioStartupMessage;
            if (_branchSurfaceGateInstalled)
            {
                Application.DocumentManager.DocumentLockModeChanged -=
                    OnBranchDocumentLockModeChanged;
            }
            AutoCadWebBridge.AutoCadHostBridgeService.Current.Stop();
            // Save the local inverter list that may have changed during runtime
            Settings.Default.LocalInverterList = JsonConvert.SerializeObject(GetInveterDict());
            Settings.Default.Save();

            DrawingPerformanceOptimizer.Restore();
            ShutdownAppInsights();
        }

        /// <summary>
        /// Loads the custom toolbar menu for the plugin
        /// </summary>
        private bool LoadMenu()
        {
            // Looks for ObteVio.cuix beside the assembly and then one folder up, and patches the
            // main customization file's workspaces once. It then queues LISP that turns file
            // dialogs off, runs CUILOAD, turns dialogs back on, and saves and restores the current
            // workspace. Queued expressions run after control returns to AutoCAD, in queue order,
            // so true means only that they were queued.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;

            // Try alongside the DLL first, then parent folder (deployed layout)
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string menuPath = Path.Combine(pluginDir, "ObteVio.cuix");
            if (!File.Exists(menuPath))
                menuPath = Path.Combine(Path.GetFullPath(Path.Combine(pluginDir, "..")), "ObteVio.cuix");

            if (!File.Exists(menuPath))
            {
                ed?.WriteMessage("\nCan't find menu file ObteVio.cuix");
                return false;
            }
            var unicodeencoding = new UnicodeEncoding();
            // Backslashes are escape characters in AutoLISP strings, so the path is turned into
            // forward slashes before it is embedded.
            string lispMenuPath = menuPath.Replace(@"\", "/");
            string currentWorkspace = (string)Application.GetSystemVariable("WSCURRENT");

            // Patch WorkspaceRoot.cui to add the Pvcase ribbon tab to every
            // workspace before CUILOAD. One-shot per install: WorkspacesPatched
            // is set once the patch succeeds.
            bool patchOk = Settings.Default.WorkspacesPatched;
            // The setting is saved only on success, so a failed patch is tried again on the next
            // load; once saved, the patch is not tried again.
            if (!patchOk)
            {
                patchOk = TryAddTabToAllWorkspaces("OBTEVIO", "RBNU_242_55DAA");
                if (patchOk)
                {
                    Settings.Default.WorkspacesPatched = true;
                    Settings.Default.Save();
                }
            }

            // FILEDIA=0 suppresses the file dialog while CUILOAD runs.
            ads_queueexpr(unicodeencoding.GetBytes("(command \"_FILEDIA\" \"0\")"));

            // Use AutoCAD command to load the CUIX
            // This ensures proper registration with the workspace manager
            ads_queueexpr(unicodeencoding.GetBytes($"(command \"_CUILOAD\" \"{lispMenuPath}\")"));
            ads_queueexpr(unicodeencoding.GetBytes("(command \"_FILEDIA\" \"1\")"));

            // Refresh current workspace to ensure ribbon tabs from the CUIX are rendered
            if (!string.IsNullOrEmpty(currentWorkspace))
            {
                // Saving and then restoring the same workspace reloads it, which makes ribbon tabs
                // from the newly loaded menu appear.
                ads_queueexpr(unicodeencoding.GetBytes($"(command \"_.WORKSPACE\" \"{currentWorkspace}\" \"_S\")"));
                ads_queueexpr(unicodeencoding.GetBytes($"(command \"_.WORKSPACE\" \"{currentWorkspace}\" \"_R\")"));
            }

            return true;
        }

        /// <summary>
        /// Reads MENUNAME (e.g. "...\\ObteVio.cuix"), parses its embedded
        /// WorkspaceRoot.cui, and adds a &lt;WSRibbonTabSourceReference TabId="{tabId}"/&gt; under
        /// every Workspace's WSRibbonRoot that doesn't already reference it. Writes the modified
        /// WorkspaceRoot.cui back into the cuix and saves. Returns true when patching succeeded
        /// (whether or not any workspace actually changed). Called before _CUILOAD so the
        /// loaded ribbon already includes the Pvcase tab per workspace.
        /// </summary>
        private bool TryAddTabToAllWorkspaces(string menuGroup, string tabId)
        {
            // The whole patch sits in one try: any exception, such as a locked file or malformed
            // XML, returns false and leaves WorkspacesPatched unset.
            try
            {
                // MENUNAME is the main customization file currently loaded, not ObteVio.cuix. It
                // may be given without its extension, so ".cuix" is added when missing.
                string menuName = Application.GetSystemVariable("MENUNAME") as string;
                if (string.IsNullOrEmpty(menuName)) return false;

                // Example: a MENUNAME ending in acad becomes acad.cuix, while a value already
                // ending in .cuix, in any case, is used unchanged.
                string cuixPath = menuName.EndsWith(".cuix", StringComparison.OrdinalIgnoreCase)
                    ? menuName
                    : menuName + ".cuix";
                if (!File.Exists(cuixPath)) return false;

                const string ENTRY = "WorkspaceRoot.cui";
                bool needsWrite = false;

                // Phase 1: detect (open ReadOnly so we don't hold a write lock).
                using (var read = ZipFile.OpenRead(cuixPath))
                {
                    // A cuix file is a zip archive, and the workspace definitions live in its
                    // WorkspaceRoot.cui entry.
                    var entry = read.GetEntry(ENTRY);
                    if (entry == null) return true; // nothing to patch but not a failure
                    string xml;
                    using (var sr = new StreamReader(entry.Open(), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                        xml = sr.ReadToEnd();
                    XmlDocument dPeek = new XmlDocument();
                    dPeek.LoadXml(xml);
                    // Stops at the first workspace whose ribbon root lacks the reference.
                    // Workspaces without WSRibbonRoot are ignored in both phases.
                    foreach (XmlElement wsPeek in dPeek.GetElementsByTagName("Workspace"))
                    {
                        XmlElement rootPeek = wsPeek["WSRibbonRoot"];
                        if (rootPeek == null) continue;
                        bool hasPeek = false;
                        foreach (XmlElement r in rootPeek.GetElementsByTagName("WSRibbonTabSourceReference"))
                            if (r.GetAttribute("TabId") == tabId) { hasPeek = true; break; }
                        if (!hasPeek) { needsWrite = true; break; }
                    }
                }
                // Checking in read-only mode first means a file that is already patched is never
                // opened for update.
                if (!needsWrite) return true; // already patched — skip the write.

                // Phase 2: open ReadWrite only when there's actual work to save.
                using (var archive = ZipFile.Open(cuixPath, ZipArchiveMode.Update))
                {
                    // Read again from the update archive, because the first archive has already
                    // been disposed.
                    var entry = archive.GetEntry(ENTRY);
                    if (entry == null) return true;

                    string xml;
                    using (var sr = new StreamReader(entry.Open(), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                        xml = sr.ReadToEnd();

                    var d = new XmlDocument();
                    d.LoadXml(xml);

                    bool changed = false;
                    foreach (XmlElement ws in d.GetElementsByTagName("Workspace"))
                    {
                        XmlElement root = ws["WSRibbonRoot"];
                        if (root == null) continue;

                        // Skip if already present (idempotent).
                        bool already = false;
                        foreach (var existing in root.GetElementsByTagName("WSRibbonTabSourceReference"))
                        {
                            if (((XmlElement)existing).GetAttribute("TabId") == tabId)
                            { already = true; break; }
                        }
                        if (already) continue;

                        // Build a UID derived from the workspace UID + tabId so the same
                        // reference appended twice yields the same UID.
                        string wsUid = ws.GetAttribute("UID") ?? "";
                        // FNV-1a 32-bit hash over the workspace UID followed by the tab id, so the
                        // same pair always gives the same UID; a missing UID attribute reads as an
                        // empty string.
                        uint u = 2166136261u;
                        string key = wsUid + tabId;
                        foreach (char c in key) { u ^= c; u *= 16777619u; }
                        // Low 12 bits as three hex digits, then the next 20 bits as five. Example:
                        // a hash of 0x12345678 gives LSRF_678_12345.
                        string ref_uid = $"LSRF_{u & 0xFFF:X3}_{(u >> 12) & 0xFFFFF:X5}";

                        XmlElement newRef = d.CreateElement("WSRibbonTabSourceReference");
                        newRef.SetAttribute("MenuGroup", menuGroup);
                        newRef.SetAttribute("TabId", tabId);
                        newRef.SetAttribute("Show", "true");
                        newRef.SetAttribute("IsActive", "false");
                        newRef.SetAttribute("UID", ref_uid);
                        // ModifiedRev child — schema requires it.
                        XmlElement mod = d.CreateElement("ModifiedRev");
                        // The revision values are fixed constants, not copied from the surrounding
                        // file.
                        mod.SetAttribute("MajorVersion", "18");
                        mod.SetAttribute("MinorVersion", "1");
                        mod.SetAttribute("UserVersion", "0");
                        newRef.AppendChild(mod);
                        root.AppendChild(newRef);
                        changed = true;
                    }

                    // Nothing is written when every ribbon root already had the reference by the
                    // time of the update pass.
                    if (!changed) return true;

                    // Write back into the zip — replace the entry.
                    entry.Delete();
                    var newEntry = archive.CreateEntry(ENTRY);
                    using (var sw = newEntry.Open())
                    {
                        // UTF8Encoding(false) writes UTF-8 without a byte order mark, and the XML
                        // declaration is kept.
                        var settings = new XmlWriterSettings
                        {
                            Indent = true,
                            IndentChars = "  ",
                            Encoding = new UTF8Encoding(false),
                            OmitXmlDeclaration = false,
                        };
                        using (var writer = XmlWriter.Create(sw, settings))
                        {
                            d.Save(writer);
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                // Best-effort — never block plugin load on this patch failing.
                return false;
            }
        }

        /// <summary>
        /// Activates the ObteVio palette group so all palettes show up.
        /// </summary>
        private void ShowAllPalettes()
        {
            // Queues a TOOLPALETTES command that selects the All Palettes group. Errors while
            // queuing are printed and reported, but the queued command's own result is not checked
            // here.
            try
            {
                var unicodeencoding = new UnicodeEncoding();
                // Use AutoCAD command to show tool palettes group
                ads_queueexpr(unicodeencoding.GetBytes($"(command \"_.-TOOLPALETTES\" \"_Group\" \"All Palettes\")"));
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage($"\nError setting palette group: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackException(ex, "App.ShowAllPalettes");
            }
        }


        /// <summary>
        /// Creates the telemetry instance before attaching the handlers, so each handler below has
        /// somewhere to report. These handlers are added to the same events Initialize already
        /// subscribed, and they run after those.
        /// </summary>
        internal void InitializeAppInsights()
        {
            Test1.Telemetry.Telemetry.Instance = new GoogleCloudTelemetry(null);
            // We set unhandled exception mode to CatchException so WinForms unhandled exceptions
            // reach the ThreadException handler and can be logged.
            // Attempted fix: 2026-05-07 — AutoCAD 2025+ throws InvalidOperationException
            // here ("The SetUnhandledExceptionMode or this member can be
            // called only once"). Catch and continue — telemetry still
            // works for AutoCAD-level exceptions via AppDomain and the rest.
            TrySetUnhandledExceptionMode();
            System.Windows.Forms.Application.ThreadException += Application_ThreadException;

            // set the global unhandled exception event (for All Exceptions)
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Global handler for any Task or Async/Await exceptions not handled
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // A second FirstChanceException subscriber next to the TargetInvocationException one.
            // It reports only exceptions whose source, stack or declaring type match the filters
            // in CurrentDomain_FirstChanceException.
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
        }

        // Attempted fix: 2026-05-07
        // Application.SetUnhandledExceptionMode can only be
        // called once per AppDomain in AutoCAD 2025+, and package warm-up /
        // telemetry wiring can trip that in addition to plugin InitializeAppInsights.
        internal static void TrySetUnhandledExceptionMode()
        {
            // WinForms throws InvalidOperationException when the mode has already been set or
            // windows already exist. Only that type is swallowed; any other exception reaches the
            // caller.
            try
            {
                System.Windows.Forms.Application
                    .SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The null check covers a telemetry step that failed before Instance was assigned.
        /// </summary>
        private void ShutdownAppInsights()
        {
            // Stop telemetry channel if it exists
            if (Test1.Telemetry.Telemetry.Instance != null)
                Test1.Telemetry.Telemetry.Instance.Stop();
        }

        /// <summary>
        /// Initialize the cumulative inverter database.
        /// The .db file is kept in the user's local data directory.
        /// </summary>
        private void InitializeInverterDatabase()
        {
            // Use user-specific local ApplicationData folder for persistent user data
            string fullAppDataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                APP_DATA_COMPANY_NAME, APP_DATA_PRODUCT_NAME);
            // Picks the newer bundled snapshot when it exists in the user folder or can be copied
            // there, and otherwise the legacy file. Example: on a first run with both bundled
            // files present, the newer one is copied and used; with no newer bundled file, the
            // legacy user file is used and copied from the bundle if absent.
            System.IO.Directory.CreateDirectory(fullAppDataFolder);

            // Ensure we have a writable inverter DB
            string dbName2026 = "inverter_database_2026.db";
            string dbPath2026 = System.IO.Path.Combine(fullAppDataFolder, dbName2026);
            string dbNameLegacy = "inverter_database.db";
            string dbPathLegacy = System.IO.Path.Combine(fullAppDataFolder, dbNameLegacy);
            if (!System.IO.File.Exists(dbPath2026))
            {
                string bundled2026 = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", dbName2026);
                if (System.IO.File.Exists(bundled2026)) System.IO.File.Copy(bundled2026, dbPath2026);
            }
            string dbPath = System.IO.File.Exists(dbPath2026) ? dbPath2026 : dbPathLegacy;
            if (!System.IO.File.Exists(dbPath))
            {
                string bundledPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", dbNameLegacy);
                // This copy has no existence check. A missing bundled legacy file throws,
                // inverterDbConnectionString stays null, and RunOptionalInitStep reports the step.
                System.IO.File.Copy(bundledPath, dbPath);
            }
            // Set before seeding; both seed methods catch their own errors, so the string stays
            // set whatever the seeding does.
            inverterDbConnectionString = $"Data Source={dbPath}";

            // Idempotent top-up: the bundled database is only copied on first run,
            // so rows added in later builds are seeded into the user DB here.
            SeedMissingSolarEdgeInverters(dbPath);
            SeedMissingTmeicCentralInverters(dbPath);
        }

        /// <summary>
        /// Insert any current SolarEdge models missing from the user DB. No-op once present.
        /// Matches on (model, series) so the SetApp rows (SE30/40KUS with DCInputs=4) are
        /// added alongside the existing regular rows.
        /// </summary>
        private static void SeedMissingSolarEdgeInverters(string dbPath)
        {
            // cols: 0 Series 1 Model 2 MaxDCPower 3 MaxDCVoltage 4 MinDCVoltageFeed 5 MPPTVoltageRange 6 NumMPPTTrackers 7 DCInputs 8 MaxACPower 9 NominalACVoltage 10 MaxACCurrent
            object[][] rows = new object[][]
            {
                new object[]{"Three Phase 208V","SE9KUS",       12.15, 500,  200,  "200 ~ 480",   1, 2,   9.0, "208", 25.0 },
                new object[]{"Three Phase USA-DC","SE10KUS",      17.5, 600,  370,  "370 ~ 600",   1, 3,  10.0, "208", 27.8 },
                new object[]{"Three Phase",     "SE14.4KUS",       25.2, 480,  200,  "200 ~ 480",   1, 4,  14.4, "208", 40.0 },
                new object[]{"Three Phase",     "SE16KUS",       28.0, 480,  200,  "200 ~ 480",   1, 4,  16.0, "208", 44.4 },
                new object[]{"Three Phase USA-DC","SE17.3KUS",      30.3, 600,  370,  "370 ~ 600",   1, 3,  17.3, "208", 48.2 },
                new object[]{"Synergy 208V",    "SE43.2KUS",       64.8, 600,  370,  "370 ~ 600",   1, 9,  43.2, "208", 120.0 },
                new object[]{"Synergy USA-DC",  "SE50KUS",       87.5, 600,  370,  "370 ~ 600",   1, 9,  50.0, "208", 139.5 },
                new object[]{"Three Phase USA-DC","SE20KUS",      35.0, 1000, 840,  "840 ~ 1000",  1, 3,  20.0, "480", 24.1 },
                new object[]{"Three Phase",     "SE25KUS",       43.8, 900,  380,  "380 ~ 850",   1, 4,  25.0, "480", 30.2 },
                new object[]{"Three Phase",     "SE27.6KUS",       48.3, 900,  380,  "380 ~ 850",   1, 4,  27.6, "480", 33.3 },
                new object[]{"Three Phase USA-DC","SE30KUS",      52.5, 1000, 840,  "840 ~ 1000",  1, 3,  30.0, "480", 36.2 },
                new object[]{"Three Phase SetApp","SE30KUS",      52.5, 1000, 840,  "840 ~ 1000",  1, 4,  30.0, "480", 36.2 },
                new object[]{"Three Phase USA-DC","SE33.3KUS",     50.0, 1000, 840,  "840 ~ 1000",  1, 3,  33.3, "480", 40.0 },
                new object[]{"Three Phase USA-DC","SE40KUS",       70.0, 1000, 840,  "840 ~ 1000",  1, 3,  40.0, "480", 48.2 },
                new object[]{"Three Phase SetApp","SE40KUS",       70.0, 1000, 840,  "840 ~ 1000",  1, 4,  40.0, "480", 48.2 },
                new object[]{"Synergy 480V",    "SE55KUS",       96.3, 1000, 850,  "850 ~ 1000",  1, 8,  55.0, "480", 66.2 },
                new object[]{"Synergy 480V",    "SE66.6KUS",     116.5, 1000, 850,  "850 ~ 1000",  1, 8,  66.6, "480", 80.2 },
                new object[]{"Synergy 480V",    "SE80KUS",       140.0, 1000, 850,  "850 ~ 1000",  1, 8,  80.0, "480", 96.5 },
                new object[]{"Synergy 480V",    "SE82.8KUS",     144.9, 1000, 850,  "850 ~ 1000",  1, 8,  82.8, "480", 99.6 },
                new object[]{"Synergy 480V",    "SE100KUS",      175.0, 1000, 850,  "850 ~ 1000",  1, 12, 100.0, "480", 120.0 },
                new object[]{"Synergy 480V",    "SE110KUS",      210.0, 1000, 850,  "850 ~ 1000",  1, 12, 110.0, "480", 144.3 },
                new object[]{"Synergy 480V",    "SE120KUS",      210.0, 1000, 850,  "850 ~ 1000",  1, 12, 120.0, "480", 144.3 },
                new object[]{"Synergy 400V",    "SE66.6K",       116.5, 1000, 680,  "680 ~ 1000",  1, 8,  66.6, "400", 96.5 },
                new object[]{"Synergy 400V",    "SE90K",         157.5, 1000, 680,  "680 ~ 1000",  1, 12, 90.0, "400", 145.0 },
                new object[]{"Synergy 400V",    "SE100K",        175.0, 1000, 680,  "680 ~ 1000",  1, 12, 100.0, "400", 145.0 },
                new object[]{"Synergy 480V ROW","SE120K",        210.0, 1000, 680,  "680 ~ 1000",  1, 12, 120.0, "480", 145.0 },
                new object[]{"TerraMax",        "SE250KUS",      570.0, 1500, 850,  "850 ~ 1500",  1, 2,  250.0, "600", 276.1 },
                new object[]{"TerraMax",        "SE285KUS",      570.0, 1500, 850,  "850 ~ 1500",  1, 2,  285.0, "600", 276.1 },
                new object[]{"TerraMax",        "SE330KUS",      660.0, 1500, 850,  "850 ~ 1500",  1, 2,  330.0, "690", 276.1 },
            };

            // Inserts each row of the table above whose model and series pair is missing, with
            // fixed company, id and flag values in the INSERT text. Existing rows are never
            // updated. The two prepared commands are reused for each row with new parameter
            // values. Each insert commits on its own, so an error partway keeps the earlier rows
            // and the empty catch drops the rest.
            try
            {
                using (var conn = new SQLiteConnection($"Data Source={dbPath}"))
                {
                    conn.Open();
                    using (var chk = conn.CreateCommand())
                    using (var ins = conn.CreateCommand())
                    {
                        chk.CommandText = "SELECT COUNT(*) FROM Inverters WHERE ModelName = @model AND SeriesName = @series";
                        chk.Parameters.Add(new SQLiteParameter("@model"));
                        chk.Parameters.Add(new SQLiteParameter("@series"));
                        ins.CommandText = "INSERT INTO Inverters\r\n" +
                            "                            (ENFID, CompanyName, SeriesName, ModelName, MaximumDCPower, MaxDCVoltage,\r\n" +
                            "                             MinDCVoltageFeed, MPPTVoltageRange, NumMPPTTrackers, DCInputs, MaxACPower,\r\n" +
                            "                             NominalACVoltage, MaxACCurrent, PDFDownload, InverterPicture, SolarEdge)\r\n" +
                            "                            VALUES (0, 'SolarEdge', @series, @model, @dc, @maxV, @minV, @mppt, @t, @in, @ac, @vac, @iac, '', '', 1)";
                        ins.Parameters.Add(new SQLiteParameter("@series"));
                        ins.Parameters.Add(new SQLiteParameter("@model"));
                        ins.Parameters.Add(new SQLiteParameter("@dc"));
                        ins.Parameters.Add(new SQLiteParameter("@maxV"));
                        ins.Parameters.Add(new SQLiteParameter("@minV"));
                        ins.Parameters.Add(new SQLiteParameter("@mppt"));
                        ins.Parameters.Add(new SQLiteParameter("@t"));
                        ins.Parameters.Add(new SQLiteParameter("@in"));
                        ins.Parameters.Add(new SQLiteParameter("@ac"));
                        ins.Parameters.Add(new SQLiteParameter("@vac"));
                        ins.Parameters.Add(new SQLiteParameter("@iac"));

                        foreach (var r in rows)
                        {
                            // Example: a model listed under two series counts as two rows, and
                            // each pair is checked separately.
                            chk.Parameters["@series"].Value = r[0];
                            chk.Parameters["@model"].Value = r[1];
                            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
                            long exists = (long)chk.ExecuteScalar();
                            if (exists > 0) continue;
                            ins.Parameters["@series"].Value = r[0];
                            ins.Parameters["@model"].Value = r[1];
                            ins.Parameters["@dc"].Value = r[2];
                            ins.Parameters["@maxV"].Value = r[3];
                            ins.Parameters["@minV"].Value = r[4];
                            ins.Parameters["@mppt"].Value = r[5];
                            ins.Parameters["@t"].Value = r[6];
                            ins.Parameters["@in"].Value = r[7];
                            ins.Parameters["@ac"].Value = r[8];
                            ins.Parameters["@vac"].Value = r[9];
                            ins.Parameters["@iac"].Value = r[10];
                            ins.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Add/repair published TMEIC central inverter ratings.
        /// </summary>
        private static void SeedMissingTmeicCentralInverters(string dbPath)
        {
            // Columns: [0]Company [1]Series [2]Model [3]MaxDCPower [4]MaxDCVoltage [5]MinDCVoltageFeed
            // [6]MPPTVoltageRange [7]NumMPPTTrackers [8]DCInputs [9]MaxACPower [10]NominalACVoltage
            // [11]MaxACCurrent [12]PDFDownload
            object[][] rows = new object[][]
            {
                new object[]{"TMEIC","NINJA","NINJA-840",       System.DBNull.Value, 1500, 915,   "915 ~ 1300", 1, 1,  840.0,  "", System.DBNull.Value, "https://www.tmeic.com/products/solar-ware-ninja-universal-pcs/"},
                new object[]{"TMEIC","NINJA","NINJA-5.05",      System.DBNull.Value, 1500, System.DBNull.Value, System.DBNull.Value, 6, 36, 5050.0, "", System.DBNull.Value, ""},
                new object[]{"TMEIC","NINJA","NINJA-4.20",      System.DBNull.Value, 1500, System.DBNull.Value, System.DBNull.Value, 5, 30, 4200.0, "", System.DBNull.Value, ""},
            };

            // Inserts missing rows and overwrites existing ones on every load, so values edited in
            // the user database are set back to these. A new command is built for each row because
            // the SQL text depends on whether the row exists, and DBNull entries are stored as SQL
            // NULL. The inverter list cache is invalidated only after all rows succeed, because
            // any exception jumps to the empty catch.
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={dbPath}"))
                {
                    conn.Open();
                    using (var checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = "SELECT COUNT(*) FROM Inverters WHERE ModelName = @model AND SeriesName = @series";
                        checkCmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@model"));
                        checkCmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@series"));

                        foreach (var m in rows)
                        {
                            // The check reads columns 1 and 2 because column 0 holds the company
                            // in this table, one position further than in the previous seed's
                            // rows.
                            checkCmd.Parameters["@series"].Value = m[1]; checkCmd.Parameters["@model"].Value = m[2];
                            long exists = (long)checkCmd.ExecuteScalar();
                            using (var insCmd = conn.CreateCommand())
                            {
                                // Both statements use the same thirteen parameters, so the one
                                // parameter list below serves either branch.
                                insCmd.CommandText = exists == 0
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
                                insCmd.Parameters.AddWithValue("@company", m[0]);
                                insCmd.Parameters.AddWithValue("@series", m[1]);
                                insCmd.Parameters.AddWithValue("@model", m[2]);
                                insCmd.Parameters.AddWithValue("@dc", m[3]);
                                insCmd.Parameters.AddWithValue("@maxV", m[4]);
                                insCmd.Parameters.AddWithValue("@minV", m[5]);
                                insCmd.Parameters.AddWithValue("@mppt", m[6]);
                                insCmd.Parameters.AddWithValue("@t", m[7]);
                                insCmd.Parameters.AddWithValue("@in", m[8]);
                                insCmd.Parameters.AddWithValue("@ac", m[9]);
                                insCmd.Parameters.AddWithValue("@vac", m[10]);
                                insCmd.Parameters.AddWithValue("@iac", m[11]);
                                insCmd.Parameters.AddWithValue("@pdf", m[12]);
                                insCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }

                HardwareListCache.InvalidateInverters();
            }
            catch { }
        }

        /// <summary>
        /// Initialize the panel/module database.
        /// Copies the prebuilt pv_modules.db to user's writable local AppData folder.
        /// </summary>
        private void InitializePanelDatabase()
        {
            // Use same data folder as inverter database
            string fullAppDataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                APP_DATA_COMPANY_NAME, APP_DATA_PRODUCT_NAME);
            // Chooses the module database the same way as the inverter one: the newer snapshot if
            // it is present or can be copied, otherwise the legacy file, copied from the bundle
            // when missing. A missing bundled legacy file throws and leaves
            // panelDbConnectionString null.
            System.IO.Directory.CreateDirectory(fullAppDataFolder);

            // Ensure we have a writable module DB
            string dbName2026 = "pv_modules_2026.db";
            string dbPath2026 = System.IO.Path.Combine(fullAppDataFolder, dbName2026);
            string dbNameLegacy = "pv_modules.db";
            string dbPathLegacy = System.IO.Path.Combine(fullAppDataFolder, dbNameLegacy);
            if (!System.IO.File.Exists(dbPath2026))
            {
                string bundled2026 = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", dbName2026);
                if (System.IO.File.Exists(bundled2026)) System.IO.File.Copy(bundled2026, dbPath2026);
            }
            string dbPath = System.IO.File.Exists(dbPath2026) ? dbPath2026 : dbPathLegacy;
            if (!System.IO.File.Exists(dbPath))
            {
                string bundledPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", dbNameLegacy);
                System.IO.File.Copy(bundledPath, dbPath);
            }

            // The schema migration and the backfill each swallow their errors, so the connection
            // strings below are set even if either fails.
            try { ModuleDatabaseMigrator.EnsureSchemaV2(dbPath); } catch (Exception) { }
            try { ModuleIscBackfill.Apply(dbPath); } catch (Exception) { }
            panelDbConnectionString = $"Data Source={dbPath}";
            // Example: with both files present and the newer one chosen, this points at the legacy
            // file; with only the legacy file, dbPath equals it and this stays null.
            legacyPanelDbConnectionString = (System.IO.File.Exists(dbPathLegacy) &&
                !string.Equals(dbPathLegacy, dbPath, StringComparison.OrdinalIgnoreCase))
                ? $"Data Source={dbPathLegacy}"
                : null;

            // Seeding runs after the migration and first adds any columns its own SQL refers to.
            SeedMissingSummitLakeModules(dbPath);
        }

        /// <summary>
        /// One-time top-up for the panel library with the Summit Lake BoD module.
        /// Matches by Manufacturer || Model to avoid duplicate rows.
        /// </summary>
        private static void SeedMissingSummitLakeModules(string dbPath)
        {
            // Makes sure every column the statements name exists, then inserts or updates one
            // fixed module matched by manufacturer and model joined with a space, compared without
            // case. The module cache is invalidated only when all of that succeeds; any failure is
            // swallowed.
            try
            {
                using (var conn = new SQLiteConnection($"Data Source={dbPath}"))
                {
                    conn.Open();
                    // Each EnsureColumn call does nothing when the column already exists, so this
                    // block can run on every load.
                    EnsureColumn(conn, "pv_modules", "DatasheetUrl", "TEXT");
                    EnsureColumn(conn, "pv_modules", "alpha_isc_pct", "REAL");
                    EnsureColumn(conn, "pv_modules", "gamma_pmax_pct", "REAL");
                    EnsureColumn(conn, "pv_modules", "isc_a", "REAL");
                    EnsureColumn(conn, "pv_modules", "cell_count", "INTEGER");
                    EnsureColumn(conn, "pv_modules", "t_noct_c", "REAL");
                    EnsureColumn(conn, "pv_modules", "bifacial", "INTEGER NOT NULL DEFAULT 0");
                    EnsureColumn(conn, "pv_modules", "bifaciality_pct", "REAL");
                    EnsureColumn(conn, "pv_modules", "length_mm", "INTEGER");
                    EnsureColumn(conn, "pv_modules", "width_mm", "INTEGER");
                    EnsureColumn(conn, "pv_modules", "thickness_mm", "INTEGER");
                    EnsureColumn(conn, "pv_modules", "weight_kg", "REAL");
                    EnsureColumn(conn, "pv_modules", "full_module_name", "TEXT");
                    EnsureColumn(conn, "pv_modules", "source", "TEXT NOT NULL DEFAULT 'manual'");
                    EnsureColumn(conn, "pv_modules", "imported_at", "TEXT");

                    // Idempotent top-up of the First Solar Series 7 module from the Summit Lake BoD.
                    const string search = "First Solar FS-Series 7 535W";
                    using (var exists = conn.CreateCommand())
                    {
                        exists.CommandText = @"SELECT COUNT(*) FROM pv_modules
                            WHERE (Manufacturer || ' ' || Model) = @search COLLATE NOCASE";
                        exists.Parameters.AddWithValue("@search", search);
                        long count = (long)exists.ExecuteScalar();

                        // Example: a stored row whose joined name differs only in letter case
                        // still matches, so it is updated rather than inserted a second time.
                        var sql = count == 0
                                ? @"INSERT INTO pv_modules (
                                    Manufacturer, Model, Pmax, Voc, Ipmax, Vpmax, BVoc, DatasheetUrl,
                                    alpha_isc_pct, gamma_pmax_pct, isc_a, cell_count, t_noct_c,
                                    bifacial, bifaciality_pct, length_mm, width_mm, thickness_mm,
                                    weight_kg, full_module_name, source, imported_at)
                                VALUES (
                                    @manufacturer, @model, @pmax, @voc, @ipmax, @vpmax, @bvoc, @datasheet,
                                    @alpha, @gamma, @isc, @cells, @noct,
                                    @bifacial, @bifaciality, @length, @width, @thickness,
                                    @weight, @full, @source, @imported)"
                                : @"UPDATE pv_modules SET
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

                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.Parameters.AddWithValue("@manufacturer", "First Solar");
                            cmd.Parameters.AddWithValue("@model", "FS-Series 7 535W");
                            cmd.Parameters.AddWithValue("@pmax", 535.0);
                            cmd.Parameters.AddWithValue("@voc", 227.2);
                            cmd.Parameters.AddWithValue("@ipmax", 2.85);
                            cmd.Parameters.AddWithValue("@vpmax", 187.8);
                            cmd.Parameters.AddWithValue("@bvoc", -0.28);
                            cmd.Parameters.AddWithValue("@datasheet", "https://www.firstsolar.com/-/media/First-Solar/Technical-Documents/Series-7/Series-7-TR1-Datasheet.pdf");
                            cmd.Parameters.AddWithValue("@alpha", 0.04);
                            cmd.Parameters.AddWithValue("@gamma", -0.32);
                            cmd.Parameters.AddWithValue("@isc", 3.06);
                            cmd.Parameters.AddWithValue("@cells", 268);
                            cmd.Parameters.AddWithValue("@noct", 45.0);
                            cmd.Parameters.AddWithValue("@bifacial", 0);
                            cmd.Parameters.AddWithValue("@bifaciality", System.DBNull.Value);
                            cmd.Parameters.AddWithValue("@length", 2300);
                            cmd.Parameters.AddWithValue("@width", 1216);
                            cmd.Parameters.AddWithValue("@thickness", 35);
                            cmd.Parameters.AddWithValue("@weight", 39.7);
                            cmd.Parameters.AddWithValue("@full", "First Solar FS-7535A-TR1 / FS-Series 7 535W");
                            cmd.Parameters.AddWithValue("@source", "summit_lake_bod");
                            cmd.Parameters.AddWithValue("@imported", "2026-05-05T00:00:00Z");
                            // @search is bound only for the update, the one statement that refers
                            // to it.
                            if (count > 0)
                                cmd.Parameters.AddWithValue("@search", search);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                HardwareListCache.InvalidateModules();
            }
            catch
            {
                // best-effort seed only
            }
        }

        /// <summary>
        /// SQLite does not take identifiers as parameters, so table and column names go into the
        /// SQL text; the callers pass fixed literals. ddl follows the column name, so it may carry
        /// a type, a constraint and a default.
        /// </summary>
        private static void EnsureColumn(SQLiteConnection conn, string tableName, string columnName, string ddl)
        {
            if (ColumnExists(conn, tableName, columnName)) return;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {ddl}";
                cmd.ExecuteNonQuery();
            }
        }

        private static bool ColumnExists(SQLiteConnection conn, string tableName, string columnName)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + tableName + ")";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        if (string.Equals(r.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Initialize the microinverter/optimizer database
        /// </summary>
        private void InitializeOptimizerDatabase()
        {
            // Copies the bundled optimizer database on first run; when there is no bundled file,
            // it builds the schema and its default rows instead. An existing user file is used as
            // it is and never refreshed.
            string fullAppDataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                APP_DATA_COMPANY_NAME, APP_DATA_PRODUCT_NAME);
            string dbName = "optimizer_database.db";
            string dbPath = System.IO.Path.Combine(fullAppDataFolder, dbName);
            System.IO.Directory.CreateDirectory(fullAppDataFolder);

            if (!System.IO.File.Exists(dbPath))
            {
                string bundledPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", dbName);
                if (System.IO.File.Exists(bundledPath))
                    System.IO.File.Copy(bundledPath, dbPath);
                else
                    CreateOptimizerSchema(dbPath); // Fallback: create schema if no bundled DB
            }

            optimizerDbConnectionString = $"Data Source={dbPath}";
        }

        /// <summary>
        /// Creates the Optimizers table if it is missing and inserts the listed rows by position,
        /// in column order. Model is UNIQUE, so INSERT OR IGNORE skips rows already present and a
        /// second run adds no duplicates.
        /// </summary>
        private static void CreateOptimizerSchema(string dbPath)
        {
            using (var conn = new SQLiteConnection($"Data Source={dbPath}"))
            {
                conn.Open();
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
        /// Copy only the current 2026 database snapshots from bundle to writable user folder.
        /// Existing user copies are never overwritten.
        /// </summary>
        private void CopyDev2026Databases()
        {
            // The inverter and panel initializers copy the same two files when they are absent, so
            // this step only copies a file that is still missing afterwards. Existing user files
            // are never overwritten, and any error is ignored.
            try
            {
                string fullAppDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    APP_DATA_COMPANY_NAME, APP_DATA_PRODUCT_NAME);
                string dataDir = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data");

                string[] names = { "inverter_database_2026.db", "pv_modules_2026.db" };
                foreach (var name in names)
                {
                    string src = System.IO.Path.Combine(dataDir, name);
                    string dst = System.IO.Path.Combine(fullAppDataFolder, name);
                    if (System.IO.File.Exists(src) && !System.IO.File.Exists(dst))
                        System.IO.File.Copy(src, dst);
                }
            }
            catch { }
        }




        /// <summary>
        /// Sends the exception to telemetry along with the terminating flag; unlike the handler
        /// added in Initialize, it neither unwraps nor shows anything.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                Test1.Telemetry.Telemetry.TrackException(ex, "AppDomain.UnhandledException",
                    new Dictionary<string, string> { { "is_terminating", e.IsTerminating.ToString() } });
            }
        }

        /// <summary>
        /// Reports the aggregate exception as raised, without unwrapping it.
        /// </summary>
        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Test1.Telemetry.Telemetry.TrackException(e.Exception, "TaskScheduler.UnobservedTaskException");
            // Mark the exception as observed to prevent the process from crashing
            e.SetObserved();
        }


        /// <summary>
        /// Telemetry only; the handler attached in Initialize is the one that informs the user.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Test1.Telemetry.Telemetry.TrackException(e.Exception, "WinForms.ThreadException");
        }


        /// <summary>
        /// Returns early on re-entry and on abort, cancellation and disposal exceptions, which are
        /// thrown routinely, since FirstChanceException fires for every throw. The remaining
        /// exceptions are reported only when their source, stack or declaring type contains one of
        /// the filter strings. Matching is by substring, so any name containing one of them counts.
        /// </summary>
        private static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            if (_isLoggingException) return; // prevent re-entrancy
            if (e.Exception is System.Threading.ThreadAbortException or OperationCanceledException or ObjectDisposedException)
            {
                return;
            }

            string stackTrace = e.Exception.StackTrace ?? string.Empty;
            string source = e.Exception.Source ?? string.Empty;
            string targetTypeName = e.Exception.TargetSite?.DeclaringType?.FullName ?? string.Empty;

            // The Stringer and RalreLioOld sources are reported under their own prefixes and
            // return early, so they are never also counted by the generic branch below.
            if (source.Contains("Stringer") ||
                source.Contains("RalreLio") ||
                source.Contains("RalreLioOld") ||
                stackTrace.Contains("RalreLioOld"))
            {
                try
                {
                    _isLoggingException = true;
                    // Example: a source containing RalreLio but no Old in either source or stack
                    // gets the Stringer prefix; Old in either gets the RalreLioOld prefix.
                    var prefix = (source.Contains("RalreLioOld") || stackTrace.Contains("RalreLioOld"))
                        ? "FirstChanceException.RalreLioOld"
                        : "FirstChanceException.Stringer";
                    Test1.Telemetry.Telemetry.TrackException(e.Exception, prefix);
                }
                finally { _isLoggingException = false; }
                return;
            }

            // Track any leaf-related exceptions by namespace
            if (stackTrace.Contains("ObteVio") || stackTrace.Contains("Test1") ||
                source.Contains("ObteVio") || source.Contains("ObteVio") ||
                targetTypeName.Contains("ObteVio") || targetTypeName.Contains("Test1"))
            {
                try
                {
                    _isLoggingException = true;
                    Test1.Telemetry.Telemetry.TrackException(e.Exception, "FirstChanceException");
                }
                finally { _isLoggingException = false; }
            }
        }



        // Custom assembly resolver for nested dependencies
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName asmName = new AssemblyName(args.Name);
            string assemblyName = asmName.Name;
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (assemblyName.Equals("System.Collections.Immutable", StringComparison.OrdinalIgnoreCase))
            {
                // Stringer ships System.Collections.Immutable 8.0.0.0 in the plugin root and
                // 7.0.0.0 under ILGPU. Answer with the exact already-loaded version only.
                // Never fall back to a wrong-version file here.
                return FindLoadedAssembly(assemblyName, asmName.Version);
            }

            string[] knownDependencies = {
                "System.Memory",
                "System.Buffers",
                "System.Numerics.Vectors",
                "System.Runtime.CompilerServices.Unsafe",

                "UglyToad.PdfPig",
                "UglyToad.PdfPig.Core",
                "UglyToad.PdfPig.Tokens",
                "UglyToad.PdfPig.Fonts",
                "UglyToad.PdfPig.Tokenization",

                "Google.Api.CommonProtos",
                "Google.Api.Gax",
                "Google.Api.Gax.Grpc",
                "Google.Apis",
                "Google.Apis.Auth",
                "Google.Apis.Core",
                "Google.Cloud.Logging.Type",
                "Google.Cloud.Logging.V2",
                "Google.Protobuf",
                "Grpc.Auth",
                "Grpc.Core",
                "Grpc.Core.Api",
                "Grpc.Net.Client",
                "Grpc.Net.Common",
                "Microsoft.Extensions.Logging.Abstractions",

                "Newtonsoft.Json",
            };

            bool isKnownDependency = false;
            foreach (string dep in knownDependencies)
            {
                if (assemblyName.Equals(dep, StringComparison.OrdinalIgnoreCase))
                {
                    isKnownDependency = true;
                    break;
                }
            }
            if (!isKnownDependency) return null;

            string dllPath = Path.Combine(pluginDir, assemblyName + ".dll");
            try
            {
                Version required = asmName.Version;
                if (required != null &&
                    AssemblyName.GetAssemblyName(dllPath).Version < required)
                {
                    // The bundled copy cannot satisfy this reference.
                    // Returning it would create a second load context and
                    // make the runtime falsely report a circular dependency.
                    return null;
                }

                Assembly dependency = TryLoadPluginAssembly(dllPath);
                // The assembly actually returned is checked against the requested version as well.
                return dependency == null || required == null ||
                    dependency.GetName().Version >= required ? dependency : null;
            }
            catch
            {
                return null;
            }
        }

        private static void PreloadImmutableDependencies(string pluginDir)
        {
            if (string.IsNullOrWhiteSpace(pluginDir)) return;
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
                if (!File.Exists(assemblyPath)) return;
                if (AssemblyName.GetAssemblyName(assemblyPath).Version != expectedVersion) return;
                Assembly.LoadFrom(assemblyPath);
            }
            catch { }
        }

        /// <summary>
        /// Needs exact version equality, not a minimum. A null or blank name, or a null version,
        /// finds nothing.
        /// </summary>
        private static Assembly FindLoadedAssembly(string assemblyName, Version version)
        {
            if (string.IsNullOrWhiteSpace(assemblyName) || version == null)
            {
                return null;
            }

            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName loadedName = loaded.GetName();
                if (loadedName.Name.Equals(assemblyName, StringComparison.OrdinalIgnoreCase) &&
                    loadedName.Version == version)
                {
                    return loaded;
                }
            }
            return null;
        }

        private static bool _isResolvingPluginAssembly;
        /// <summary>
        /// The static flag makes any resolve raised while LoadFrom is running return null, which
        /// keeps AssemblyResolve from recursing into this method. Load errors are swallowed and
        /// give null.
        /// </summary>
        private static Assembly TryLoadPluginAssembly(string assemblyPath)
        {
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
                }
                finally
                {
                    _isResolvingPluginAssembly = false;
                }
            }

            return null;
        }
    }
}
