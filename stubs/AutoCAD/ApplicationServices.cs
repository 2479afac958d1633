// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices (and .Core) namespace (AutoCAD is
// not rebuilt): the application, its documents, locks and system variables, run by the host session.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => AcadStandIn.Session.Documents;
        /// <summary>
        /// Fixed at 24.3 in this stub, unlike AutoCAD, which reports the version of the running
        /// product.
        /// </summary>
        public static Version Version => new Version(24, 3, 0, 0);
        public static event EventHandler Idle { add => AcadStandIn.Session.Idle += value; remove => AcadStandIn.Session.Idle -= value; }
        public static event EventHandler QuitWillStart { add => AcadStandIn.Session.QuitWillStart += value; remove => AcadStandIn.Session.QuitWillStart -= value; }
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add => AcadStandIn.SystemVariables.Changed += value; remove => AcadStandIn.SystemVariables.Changed -= value; }
        public static object GetSystemVariable(string name) => AcadStandIn.SystemVariables.Get(name);
        public static void SetSystemVariable(string name, object value) => AcadStandIn.SystemVariables.Set(name, value);
        public static bool TryGetSystemVariable(string name, out object value) => AcadStandIn.SystemVariables.TryGet(name, out value);
        public static void ShowAlertDialog(string message) => AcadStandIn.Session.Alert(message);
        public static AcadStandIn.MainWindow MainWindow { get; } = new AcadStandIn.MainWindow();
        public static bool IsQuiescent => !AcadStandIn.Session.CommandActive;
        public static event EventHandler BeginQuit { add => AcadStandIn.Session.BeginQuit += value; remove => AcadStandIn.Session.BeginQuit -= value; }
        public static void Quit() => AcadStandIn.Session.RequestQuit();
        /// <summary>
        /// AcadApplication is null and MainWindowHandle is IntPtr.Zero in this stub, where AutoCAD
        /// returns its COM application object and its main window handle.
        /// </summary>
        public static object AcadApplication => null;
        public static IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

    /// <summary>The full application object; forwards to Core.Application and adds the UI members.</summary>
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => CoreApp.DocumentManager;
        public static Version Version => CoreApp.Version;
        public static event EventHandler Idle { add => CoreApp.Idle += value; remove => CoreApp.Idle -= value; }
        public static event EventHandler QuitWillStart { add => CoreApp.QuitWillStart += value; remove => CoreApp.QuitWillStart -= value; }
        public static event EventHandler BeginQuit { add => CoreApp.BeginQuit += value; remove => CoreApp.BeginQuit -= value; }
        public static event Core.SystemVariableChangedEventHandler SystemVariableChanged { add => CoreApp.SystemVariableChanged += value; remove => CoreApp.SystemVariableChanged -= value; }
        public static object GetSystemVariable(string name) => CoreApp.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => CoreApp.SetSystemVariable(name, value);
        public static void ShowAlertDialog(string message) => CoreApp.ShowAlertDialog(message);
        public static AcadStandIn.MainWindow MainWindow => CoreApp.MainWindow;
        public static bool IsQuiescent => CoreApp.IsQuiescent;
        public static void Quit() => CoreApp.Quit();
        public static object AcadApplication => null;
        public static Autodesk.AutoCAD.Windows.StatusBar StatusBar { get; } = new Autodesk.AutoCAD.Windows.StatusBar();
        private static readonly HashSet<string> partialMenus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Unloads a partial menu (by file name); false when it was not loaded.</summary>
        public static bool UnloadPartialMenu(string partialMenuFileName) => partialMenus.Remove(System.IO.Path.GetFileName(partialMenuFileName ?? ""));

        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form formToShow) => AcadStandIn.Dialogs.ShowModal(formToShow);
        /// <summary>
        /// The owner argument here, and persistSizeAndPosition below, are ignored in this stub;
        /// AutoCAD uses them to parent the form and to keep its size and place.
        /// </summary>
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form formToShow) => AcadStandIn.Dialogs.ShowModal(formToShow);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form formToShow, bool persistSizeAndPosition) => AcadStandIn.Dialogs.ShowModal(formToShow);
        public static void ShowModelessDialog(System.Windows.Forms.Form formToShow) => AcadStandIn.Dialogs.ShowModeless(formToShow);
        public static void ShowModelessDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form formToShow) => AcadStandIn.Dialogs.ShowModeless(formToShow);
        public static void ShowModelessDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form formToShow, bool persistSizeAndPosition) => AcadStandIn.Dialogs.ShowModeless(formToShow);
    }

    public enum DocumentLockMode { NotLocked = 0, Read = 1, ProtectedAutoWrite = 2, AutoWrite = 4, Write = 8, ExclusiveWrite = 16 }

    public sealed partial class DocumentLock : IDisposable
    {
        private readonly Document doc;
        internal DocumentLock(Document doc) { this.doc = doc; doc.LockDepth++; }
        public void Dispose() { if (doc.LockDepth > 0) doc.LockDepth--; }
    }

    public sealed partial class Document : DisposableWrapper
    {
        internal Document(Database db, string name)
        {
            Database = db; Name = name; Editor = new Editor(this);
        }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public string CommandInProgress => AcadStandIn.Session.CurrentCommandName(this) ?? "";
        /// <summary>
        /// Always false in this stub, even for a document opened with forReadOnly true, which Open
        /// ignores; AutoCAD reports whether the drawing is read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsActive => ReferenceEquals(AcadStandIn.Session.Documents.MdiActiveDocument, this);
        public bool IsNamedDrawing => !string.IsNullOrEmpty(Database.Filename);
        public Hashtable UserData { get; } = new Hashtable();
        public DocumentLockMode LockMode(bool bIncludeMyLocks = true) => LockDepth > 0 ? DocumentLockMode.Write : DocumentLockMode.NotLocked;
        internal int LockDepth { get; set; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public DocumentLock LockDocument() => AcadStandIn.Session.RequestLock(this);
        /// <summary>
        /// The mode, command names and prompt flag are ignored in this stub, and LockMode reports
        /// Write for any lock; AutoCAD grants and reports the mode asked for.
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) => AcadStandIn.Session.RequestLock(this);
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => AcadStandIn.Session.SendString(this, command);
        public void CloseAndDiscard() => AcadStandIn.Session.CloseDocument(this);
        public void CloseAndSave(string fileName) { Database.SaveAs(fileName, DwgVersion.Current); AcadStandIn.Session.CloseDocument(this); }
        /// <summary>
        /// Null here and in AcadDocument, where AutoCAD returns the COM document object.
        /// </summary>
        public object GetAcadDocument() => null;
        public object AcadDocument => null;
        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event UnknownCommandEventHandler UnknownCommand;
        public event DocumentBeginCloseEventHandler BeginDocumentClose;
        public event EventHandler CloseWillStart;
        public event EventHandler LispWillStart;
        public event EventHandler LispEnded;
        public event EventHandler ImpliedSelectionChanged;
        internal void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseUnknownCommand(string name) => UnknownCommand?.Invoke(this, new UnknownCommandEventArgs(name));
        internal void RaiseBeginClose() { BeginDocumentClose?.Invoke(this, new DocumentBeginCloseEventArgs()); CloseWillStart?.Invoke(this, EventArgs.Empty); }
        internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
        public AcadStandIn.DocumentWindow Window { get; } = new AcadStandIn.DocumentWindow();
        public Autodesk.AutoCAD.Windows.StatusBar StatusBar { get; } = new Autodesk.AutoCAD.Windows.StatusBar();
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public partial class CommandEventArgs : EventArgs { public CommandEventArgs(string name) { GlobalCommandName = name; } public string GlobalCommandName { get; } }
    public delegate void UnknownCommandEventHandler(object sender, UnknownCommandEventArgs e);
    public partial class UnknownCommandEventArgs : EventArgs { public UnknownCommandEventArgs(string name) { GlobalCommandName = name; } public string GlobalCommandName { get; } }
    /// <summary>
    /// DocumentBeginCloseEventArgs.Veto below has an empty body in this stub, so a handler cannot
    /// stop a close as it can in AutoCAD.
    /// </summary>
    public delegate void DocumentBeginCloseEventHandler(object sender, DocumentBeginCloseEventArgs e);
    public partial class DocumentBeginCloseEventArgs : EventArgs { public void Veto() { } }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public partial class DocumentCollectionEventArgs : EventArgs { public DocumentCollectionEventArgs(Document doc) { Document = doc; } public Document Document { get; } }
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);
    public partial class DocumentDestroyedEventArgs : EventArgs { public DocumentDestroyedEventArgs(string fileName) { FileName = fileName; } public string FileName { get; } }
    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);
    public partial class DocumentLockModeChangedEventArgs : EventArgs
    {
        public DocumentLockModeChangedEventArgs(Document doc, string command) { Document = doc; GlobalCommandName = command; }
        public Document Document { get; }
        public string GlobalCommandName { get; }
        /// <summary>
        /// These three modes are fixed at NotLocked in this stub; AutoCAD reports the lock modes in
        /// force.
        /// </summary>
        public DocumentLockMode CurrentMode => DocumentLockMode.NotLocked;
        public DocumentLockMode MyCurrentMode => DocumentLockMode.NotLocked;
        public DocumentLockMode MyPreviousMode => DocumentLockMode.NotLocked;
        /// <summary>A veto stops the lock, and with it the command that asked for it.</summary>
        public void Veto() { Vetoed = true; }
        internal bool Vetoed { get; private set; }
    }

    public sealed partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> docs = new List<Document>();
        private Document active;
        public Document MdiActiveDocument { get => active; set { if (value != null && value != active) { active = value; HostApplicationServices.WorkingDatabase = value.Database; DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value)); DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(value)); } } }
        public Document CurrentDocument => active;
        public int Count => docs.Count;
        public bool IsApplicationContext => false;
        public bool DocumentActivationEnabled { get; set; } = true;
        public Document GetDocument(Database db) => docs.FirstOrDefault(d => d.Database == db);
        public IEnumerator GetEnumerator() => docs.ToList().GetEnumerator();
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentDestroyedEventHandler DocumentDestroyed;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentToBeActivated;
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;
        public event DocumentCollectionEventHandler DocumentCreateStarted;

        /// <summary>
        /// templateFileName is ignored in this stub, which always creates a new Database; AutoCAD
        /// builds the drawing from the template.
        /// </summary>
        public Document Add(string templateFileName)
        {
            var doc = new Document(new Database(true, false), "Drawing" + (docs.Count + 1) + ".dwg");
            AddDocument(doc);
            return doc;
        }
        public Document Open(string fileName) => Open(fileName, false, null);
        public Document Open(string fileName, bool forReadOnly) => Open(fileName, forReadOnly, null);
        public Document Open(string fileName, bool forReadOnly, string password)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, System.IO.FileShare.Read, true, password);
            var doc = new Document(db, System.IO.Path.GetFileName(fileName));
            AddDocument(doc);
            return doc;
        }
        internal void AddDocument(Document doc)
        {
            DocumentCreateStarted?.Invoke(this, new DocumentCollectionEventArgs(doc));
            docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
        }
        /// <summary>Raised as a command locks its document; false when a handler vetoed it.</summary>
        internal bool RaiseLockModeChanged(Document doc, string command)
        {
            var e = new DocumentLockModeChangedEventArgs(doc, command);
            DocumentLockModeChanged?.Invoke(this, e);
            return !e.Vetoed;
        }
        internal void Remove(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            docs.Remove(doc);
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(doc.Name));
            if (active == doc) { active = null; if (docs.Count > 0) MdiActiveDocument = docs[docs.Count - 1]; else HostApplicationServices.WorkingDatabase = null; }
        }
        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => AcadStandIn.Session.RunOnMainThread(() => callback(data));
        /// <summary>
        /// Calls the callback straight away on the calling thread in this stub, rather than running
        /// it in AutoCAD's command context.
        /// </summary>
        public System.Threading.Tasks.Task ExecuteInCommandContextAsync(Func<object, System.Threading.Tasks.Task> callback, object data) => callback(data);
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => active?.SendStringToExecute(command, activate, wrapUpInactiveDoc, echoCommand);
        public void CloseAll() { foreach (var d in docs.ToList()) Remove(d); }
    }

    public delegate void ExecuteInApplicationContextCallback(object userData);

    public static partial class DocumentCollectionExtension
    {
        public static Document Add(this DocumentCollection docs, string templateFileName, bool unused) => docs.Add(templateFileName);
        public static void CloseAll(this DocumentCollection docs, bool discard) => docs.CloseAll();
        public static Document AppendDocument(this DocumentCollection docs, string fileName) => docs.Open(fileName);
    }

    public static partial class DocumentExtension
    {
        public static void CloseAndDiscard(this Document doc, bool unused) => doc.CloseAndDiscard();
    }
}
