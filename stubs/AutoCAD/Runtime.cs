// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime namespace (AutoCAD is not rebuilt): NETLOAD,
// the command and extension attributes, and AutoCAD's exception type.
using System;
using System.Reflection;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed partial class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed partial class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16,
        NoTileMode = 32, NoPaperSpace = 64, NoOem = 256, Undefined = 512, InProgress = 1024, Defun = 2048,
        NoNewStack = 65536, NoInternalLock = 131072, DocReadLock = 524288, DocExclusiveLock = 1048576,
        Session = 2097152, Interruptible = 4194304, NoHistory = 8388608, NoUndoMarker = 16777216,
        NoBlockEditor = 33554432, NoActionRecording = 67108864, ActionMacro = 134217728, NoInferConstraint = 1073741824
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>NETLOAD: loads a plug-in assembly into the session, as AutoCAD does.</summary>
    public static partial class ExtensionLoader
    {
        public static Assembly Load(string fileName) => AcadStandIn.Session.NetLoad(fileName);
    }

    public enum ErrorStatus
    {
        OK = 0, NotImplementedYet = 3, InvalidInput = 5, InvalidKey = 34, InvalidIndex = 39, KeyNotFound = 62,
        NullObjectId = 74, WasErased = 80, NotOpenForWrite = 81, InvalidExtents = 82, DuplicateKey = 87,
        NullObjectPointer = 94, WrongObjectType = 95, NotApplicable = 97, NotInDatabase = 103, WasOpenForWrite = 116,
        InvalidLayer = 131, DuplicateRecordName = 145, UserBreak = 210, BadDxfSequence = 222, NotAnEntity = 284,
        InvalidDwgVersion = 324, FileNotFound = 331, InvalidResBuf = 381, LockViolation = 454, Degenerate = 102,
        GeneralModelingFailure = 1003, NonCoplanarGeometry = 58, NotInitializedYet = 0x3ea, NullPtr = 0x3ec,
        InvalidContext = 0x3f3, OnLockedLayer = 164, NoActiveTransactions = 0x3f7, UnknownHandle = 0x3f8, InvalidWindowArea = 0x3f5, NoDatabase = 0x3f6
    }

    public partial class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.NotImplementedYet) { }
        /// <summary>
        /// The message is the bare enum name, such as InvalidInput, whereas AutoCAD's messages use
        /// the e-prefixed name, such as eInvalidInput.
        /// </summary>
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) { ErrorStatus = errorStatus; }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Base of AutoCAD's wrapped native objects.</summary>
    public abstract partial class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Always zero in this stub, where AutoCAD gives the address of the wrapped native object.
        /// </summary>
        public virtual IntPtr UnmanagedObject => IntPtr.Zero;
        public void Dispose() { if (IsDisposed) return; IsDisposed = true; DeleteUnmanagedObject(); GC.SuppressFinalize(this); }
        protected virtual void DeleteUnmanagedObject() { }
    }

    public abstract partial class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);
        public RXClass GetRXClass() => RXClass.GetClass(GetType());
    }

    public sealed partial class RXClass : RXObject
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, RXClass> Classes =
            new System.Collections.Concurrent.ConcurrentDictionary<Type, RXClass>();
        private RXClass(Type type) { Type = type; }
        internal Type Type { get; }
        public static RXClass GetClass(Type type) => Classes.GetOrAdd(type, t => new RXClass(t));
        /// <summary>AutoCAD's DXF-like class name, e.g. AcDbPolyline.</summary>
        public string Name => "AcDb" + Type.Name;
        /// <summary>
        /// Name and DxfName are built from the managed type name, so they differ from AutoCAD where
        /// the names do not match. For example, this stub gives POLYLINE for Polyline where AutoCAD
        /// gives LWPOLYLINE, and AcDbDBText and DBTEXT for DBText where AutoCAD gives AcDbText and
        /// TEXT.
        /// </summary>
        public string DxfName => Type.Name.ToUpperInvariant();
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
        public RXClass MyParent => Type.BaseType == null ? null : GetClass(Type.BaseType);
    }
}
