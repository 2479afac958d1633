// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput namespace (AutoCAD is not rebuilt): the
// Editor writes to standard output and answers its prompts from the host's script input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }
    public sealed partial class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus s, string str, int v) : base(s, str) { Value = v; } public int Value { get; } }
    public sealed partial class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus s, string str, double v) : base(s, str) { Value = v; } public double Value { get; } }
    public sealed partial class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, string str, Point3d v) : base(s, str) { Value = v; } public Point3d Value { get; } }
    public sealed partial class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus s, string str, ObjectId id, Point3d picked) : base(s, str) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }
    public sealed partial class PromptNestedEntityResult : PromptResult
    {
        internal PromptNestedEntityResult(PromptStatus s, string str, ObjectId id, Point3d picked) : base(s, str) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
        /// <summary>
        /// Transform is always the identity and GetContainers is always empty in this stub. In
        /// AutoCAD, a pick inside a block reference returns the transform to world coordinates and
        /// the chain of block references that hold the picked entity.
        /// </summary>
        public Matrix3d Transform => Matrix3d.Identity;
        public ObjectId[] GetContainers() => new ObjectId[0];
    }
    public sealed partial class PromptSelectionResult : PromptResult { internal PromptSelectionResult(PromptStatus s, SelectionSet v) : base(s, null) { Value = v; } public SelectionSet Value { get; } }

    public partial class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool IsReadOnly => false;
    }

    public sealed partial class KeywordCollection : IEnumerable
    {
        private readonly List<Keyword> items = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => items.Add(new Keyword(globalName, localName, displayName));
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) { Add(globalName, localName, displayName); items[items.Count - 1].Visible = visible; items[items.Count - 1].Enabled = enabled; }
        public void Clear() => items.Clear();
        public int Count => items.Count;
        public Keyword this[int index] => items[index];
        public string Default { get; set; }
        /// <summary>
        /// The showNoDefault argument is ignored here, and the Default keyword never appears in the
        /// string. In AutoCAD, the argument decides whether the default keyword is shown in the
        /// prompt text.
        /// </summary>
        public string GetDisplayString(bool showNoDefault) => items.Count == 0 ? "" : "[" + string.Join("/", items.Where(k => k.Visible).Select(k => k.DisplayName)) + "]";
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        /// <summary>A keyword matches its global or local name, or any unique leading part of the local name.</summary>
        internal Keyword Match(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;
            var s = input.TrimStart('_');
            var exact = items.FirstOrDefault(k => k.Enabled && (string.Equals(k.GlobalName, s, StringComparison.OrdinalIgnoreCase) || string.Equals(k.LocalName, s, StringComparison.OrdinalIgnoreCase)));
            if (exact != null) return exact;
            var prefix = items.Where(k => k.Enabled && k.LocalName.StartsWith(s, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefix.Count == 1 ? prefix[0] : null;
        }
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        protected PromptOptions(string messageAndKeywords, string globalKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            var open = messageAndKeywords.IndexOf('['); var close = messageAndKeywords.IndexOf(']');
            var locals = open >= 0 && close > open ? messageAndKeywords.Substring(open + 1, close - open - 1).Split('/') : new string[0];
            var globals = (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < globals.Length; i++) Keywords.Add(globals[i], i < locals.Length ? locals[i].Trim() : globals[i]);
            AppendKeywordsToMessage = false;
        }
        internal string FullMessage => AppendKeywordsToMessage && Keywords.Count > 0 ? Message + " " + Keywords.GetDisplayString(false) + ": " : Message;
    }

    public partial class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }
    public partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public abstract partial class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        protected PromptNumericalOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public bool UseDefaultValue { get; set; }
    }
    public partial class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public PromptIntegerOptions(string messageAndKeywords, string globalKeywords, int lowerLimit, int upperLimit) : base(messageAndKeywords, globalKeywords) { LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public partial class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public PromptDoubleOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public double DefaultValue { get; set; }
    }
    public partial class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public PromptDistanceOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool Only2d { get; set; }
        public bool UseDashedLine { get; set; }
    }
    public partial class PromptAngleOptions : PromptDoubleOptions
    {
        public PromptAngleOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }
    public partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool LimitsChecked { get; set; }
    }
    public partial class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
    }
    public partial class PromptEntityOptions : PromptOptions
    {
        private readonly List<Type> allowed = new List<Type>(); private readonly List<bool> exact = new List<bool>();
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
        public string RejectMessage { get; private set; } = "";
        public void SetRejectMessage(string message) { RejectMessage = message; }
        public void AddAllowedClass(Type type, bool exactMatch) { allowed.Add(type); exact.Add(exactMatch); }
        public void RemoveAllowedClass(Type type) { var i = allowed.IndexOf(type); if (i >= 0) { allowed.RemoveAt(i); exact.RemoveAt(i); } }
        internal bool Accepts(DBObject obj)
        {
            if (allowed.Count == 0) return true;
            for (int i = 0; i < allowed.Count; i++) if (exact[i] ? obj.GetType() == allowed[i] : allowed[i].IsInstanceOfType(obj)) return true;
            return false;
        }
    }
    public partial class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseNonInteractivePickPoint { get; set; }
        public Point3d NonInteractivePickPoint { get; set; }
    }
    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Select objects: ";
        public string MessageForRemoval { get; set; } = "Remove objects: ";
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public bool RejectPaperspaceViewport { get; set; }
        public bool AllowSubSelections { get; set; }
        public bool ForceSubSelections { get; set; }
        public bool SelectEverythingInAperture { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        /// <summary>
        /// Only the global list is read, and each keyword is added with its global name as its
        /// local and display name. The keywordList argument is ignored, unlike AutoCAD, which takes
        /// the local names from it.
        /// </summary>
        public void SetKeywords(string keywordList, string globalKeywordList) { foreach (var k in (globalKeywordList ?? "").Split(' ')) if (k.Length > 0) Keywords.Add(k); }
        public event SelectionTextInputEventHandler KeywordInput;
        internal void RaiseKeyword(string k) => KeywordInput?.Invoke(this, new SelectionTextInputEventArgs(k));
    }
    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);
    public partial class SelectionTextInputEventArgs : EventArgs { public SelectionTextInputEventArgs(string input) { Input = input; } public string Input { get; } public void AddObjects(ObjectId[] ids) { } }

    public sealed partial class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value ?? new TypedValue[0]; }
        internal TypedValue[] Values { get; }
        public TypedValue[] GetFilter() => Values;
    }

    public enum SelectionMethod { Unavailable = -1, NonGraphical = 0, PickPoint = 1, Window = 2, Crossing = 3, Fence = 4, SubEntity = 5 }

    public partial class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
        /// <summary>
        /// Every selected object reports NonGraphical and has no subentities in this stub. AutoCAD
        /// reports how each object was picked, such as PickPoint, Window or Crossing, along with
        /// any subentities picked.
        /// </summary>
        public SelectionMethod SelectionMethod => SelectionMethod.NonGraphical;
        public SelectedSubObject[] GetSubentities() => new SelectedSubObject[0];
    }
    public partial class SelectedSubObject { }

    public abstract partial class SelectionSet : IEnumerable
    {
        public abstract int Count { get; }
        public abstract ObjectId[] GetObjectIds();
        public abstract SelectedObject this[int index] { get; }
        public IEnumerator GetEnumerator() => GetObjectIds().Select(id => new SelectedObject(id)).ToList().GetEnumerator();
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new IdSelectionSet(ids);
        public void Dispose() { }
    }
    internal sealed partial class IdSelectionSet : SelectionSet
    {
        private readonly ObjectId[] ids;
        internal IdSelectionSet(ObjectId[] ids) { this.ids = ids ?? new ObjectId[0]; }
        public override int Count => ids.Length;
        public override ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
        public override SelectedObject this[int index] => new SelectedObject(ids[index]);
    }


    /// <summary>A modal dialog stepped aside for prompts: hidden from the start until Dispose shows it again.</summary>
    public sealed class EditorUserInteraction : IDisposable
    {
        private System.Windows.Forms.Control form;
        internal EditorUserInteraction(System.Windows.Forms.Control modalForm) { form = modalForm; form?.Hide(); }
        public void Dispose() { form?.Show(); form = null; }
    }

    public sealed partial class Editor
    {
        private readonly Document document;
        private ObjectId[] implied = new ObjectId[0];
        private ObjectId[] previous = new ObjectId[0];
        private Point3d lastPoint;
        internal Editor(Document doc) { document = doc; }
        public Document Document => document;
        public bool IsQuiescent => !AcadStandIn.Session.CommandActive;
        public bool IsDragging => false;
        public bool IsQuiescentForTransparentCommand => true;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public bool UseCommandLineInterface => true;

        public void WriteMessage(string message) => AcadStandIn.Session.Write(message);
        public void WriteMessage(string message, params object[] parameter) => AcadStandIn.Session.Write(parameter == null || parameter.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, parameter));
        public void PostCommandPrompt() { }
        /// <summary>
        /// Regen and UpdateScreen do nothing in this stub. In AutoCAD, Regen regenerates the
        /// drawing and UpdateScreen refreshes the display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsFromDatabase() { }
        public void UpdateTiledViewportsInDatabase() { }
        /// <summary>A new record each call, as AutoCAD gives: a change to it takes effect through SetCurrentView.</summary>
        public ViewTableRecord GetCurrentView()
        {
            var v = AcadStandIn.Session.CurrentView(document);
            return new ViewTableRecord { CenterPoint = v.CenterPoint, Height = v.Height, Width = v.Width, Target = v.Target, ViewDirection = v.ViewDirection, ViewTwist = v.ViewTwist };
        }
        public void SetCurrentView(ViewTableRecord value) => AcadStandIn.Session.SetView(document, value);
        public void TurnForcedPickOn() { }
        public void TurnForcedPickOff() { }
        public EditorUserInteraction StartUserInteraction(System.Windows.Forms.Control modalForm) => new EditorUserInteraction(modalForm);

        private string Answer(string message, out PromptStatus status)
        {
            var line = AcadStandIn.Session.ReadAnswer(message);
            if (line == null || line == "*Cancel*" || line == "^C") { status = PromptStatus.Cancel; return null; }
            status = PromptStatus.OK;
            return line;
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            var s = Answer(options.FullMessage, out var st);
            if (st != PromptStatus.OK) return new PromptResult(st, null);
            if (s.Length == 0 && options.UseDefaultValue) s = options.DefaultValue;
            var k = options.Keywords.Match(s);
            if (k != null) return new PromptResult(PromptStatus.Keyword, k.GlobalName);
            return new PromptResult(PromptStatus.OK, options.AllowSpaces ? s : s.Split(' ')[0]);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message); foreach (var k in globalKeywords) o.Keywords.Add(k); return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var s = Answer(options.FullMessage, out var st);
                if (st != PromptStatus.OK) return new PromptResult(st, null);
                if (s.Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default)) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    AcadStandIn.Session.Write("\nInvalid option keyword.");
                    continue;
                }
                var k = options.Keywords.Match(s);
                if (k != null) return new PromptResult(PromptStatus.OK, k.GlobalName);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, s);
                AcadStandIn.Session.Write("\nInvalid option keyword.");
            }
        }

        private PromptResult Numeric(PromptNumericalOptions o, Func<string, (bool ok, object value, string error)> parse, Func<object, PromptResult> ok, Func<PromptStatus, string, PromptResult> other, object defaultValue)
        {
            while (true)
            {
                var s = Answer(o.FullMessage, out var st);
                if (st != PromptStatus.OK) return other(st, null);
                if (s.Length == 0)
                {
                    if (o.UseDefaultValue) return ok(defaultValue);
                    if (o.AllowNone) return other(PromptStatus.None, "");
                    AcadStandIn.Session.Write("\nRequires a value.");
                    continue;
                }
                var k = o.Keywords.Match(s);
                if (k != null) return other(PromptStatus.Keyword, k.GlobalName);
                var r = parse(s);
                if (r.ok) return ok(r.value);
                if (o.AllowArbitraryInput) return other(PromptStatus.Keyword, s);
                AcadStandIn.Session.Write("\n" + r.error);
            }
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions o) => (PromptIntegerResult)Numeric(o, s =>
        {
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return (false, 0, "Requires an integer value.");
            if (v < o.LowerLimit || v > o.UpperLimit) return (false, 0, "Value must be between " + o.LowerLimit + " and " + o.UpperLimit + ".");
            if (v == 0 && !o.AllowZero) return (false, 0, "Value must not be zero.");
            if (v < 0 && !o.AllowNegative) return (false, 0, "Value must be positive.");
            return (true, v, null);
        }, v => new PromptIntegerResult(PromptStatus.OK, null, (int)v), (st, str) => new PromptIntegerResult(st, str, 0), o.DefaultValue);

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions o) => (PromptDoubleResult)Numeric(o, s => ParseReal(s, o), v => new PromptDoubleResult(PromptStatus.OK, null, (double)v), (st, str) => new PromptDoubleResult(st, str, 0), o.DefaultValue);
        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));
        public PromptDoubleResult GetDistance(PromptDistanceOptions o) => (PromptDoubleResult)Numeric(o, s =>
        {
            if (TryParsePoint(s, out var p)) return o.UseBasePoint ? (true, o.BasePoint.DistanceTo(p), null) : (false, 0, "Requires a distance.");
            return ParseReal(s, o);
        }, v => new PromptDoubleResult(PromptStatus.OK, null, (double)v), (st, str) => new PromptDoubleResult(st, str, 0), o.DefaultValue);
        public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));
        public PromptDoubleResult GetAngle(PromptAngleOptions o) => (PromptDoubleResult)Numeric(o, s =>
        {
            var r = ParseReal(s, o); return r.ok ? (true, (double)r.value * Math.PI / 180, null) : r;
        }, v => new PromptDoubleResult(PromptStatus.OK, null, (double)v), (st, str) => new PromptDoubleResult(st, str, 0), o.DefaultValue);

        private static (bool ok, object value, string error) ParseReal(string s, PromptNumericalOptions o)
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return (false, 0.0, "Requires numeric value.");
            if (v == 0 && !o.AllowZero) return (false, 0.0, "Value must not be zero.");
            if (v < 0 && !o.AllowNegative) return (false, 0.0, "Value must be positive.");
            return (true, v, null);
        }

        /// <summary>Parses "x,y[,z]", or "@dx,dy[,dz]" relative to the last point.</summary>
        internal bool TryParsePoint(string s, out Point3d p)
        {
            p = default(Point3d);
            var rel = s.StartsWith("@", StringComparison.Ordinal);
            var parts = (rel ? s.Substring(1) : s).Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = rel ? lastPoint + new Vector3d(v[0], v[1], v[2]) : new Point3d(v[0], v[1], v[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            while (true)
            {
                var s = Answer(o.FullMessage, out var st);
                if (st != PromptStatus.OK) return new PromptPointResult(st, null, default(Point3d));
                if (s.Length == 0)
                {
                    if (o.AllowNone) return new PromptPointResult(PromptStatus.None, "", default(Point3d));
                    AcadStandIn.Session.Write("\nPoint or option keyword required.");
                    continue;
                }
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, k.GlobalName, default(Point3d));
                if (TryParsePoint(s, out var p)) { lastPoint = p; return new PromptPointResult(PromptStatus.OK, null, p); }
                if (o.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Keyword, s, default(Point3d));
                AcadStandIn.Session.Write("\nPoint or option keyword required.");
            }
        }
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptCornerOptions(message, basePoint));
        public PromptPointResult GetCorner(PromptCornerOptions o) => GetPoint(o);

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var s = Answer(o.FullMessage, out var st);
                if (st != PromptStatus.OK) return new PromptEntityResult(st, null, ObjectId.Null, default(Point3d));
                if (s.Length == 0)
                {
                    if (o.AllowNone) return new PromptEntityResult(PromptStatus.None, "", ObjectId.Null, default(Point3d));
                    return new PromptEntityResult(PromptStatus.Error, "", ObjectId.Null, default(Point3d));
                }
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptEntityResult(PromptStatus.Keyword, k.GlobalName, ObjectId.Null, default(Point3d));
                var id = AcadStandIn.Picking.Pick(document, s, out var picked);
                if (id.IsNull) { AcadStandIn.Session.Write("\nNothing found."); continue; }
                if (!o.Accepts(id.Target)) { AcadStandIn.Session.Write("\n" + o.RejectMessage); continue; }
                return new PromptEntityResult(PromptStatus.OK, null, id, picked);
            }
        }
        public PromptNestedEntityResult GetNestedEntity(string message) => GetNestedEntity(new PromptNestedEntityOptions(message));
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions o)
        {
            // This stub prompts with the bare Message, so no keywords are appended and none are
            // matched. It also ignores UseNonInteractivePickPoint and AllowNone, whereas AutoCAD
            // picks at NonInteractivePickPoint without prompting when that flag is set.
            var s = Answer(o.Message, out var st);
            if (st != PromptStatus.OK) return new PromptNestedEntityResult(st, null, ObjectId.Null, default(Point3d));
            var id = AcadStandIn.Picking.Pick(document, s, out var picked);
            return new PromptNestedEntityResult(id.IsNull ? PromptStatus.Error : PromptStatus.OK, null, id, picked);
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var s = Answer(options.MessageForAdding, out var st);
            if (st != PromptStatus.OK) return new PromptSelectionResult(st, null);
            var k = options.Keywords.Match(s);
            if (k != null) { options.RaiseKeyword(k.GlobalName); return new PromptSelectionResult(PromptStatus.Keyword, null); }
            var ids = AcadStandIn.Picking.Select(document, s, previous, filter);
            if (ids.Length == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            if (options.SingleOnly) ids = ids.Take(1).ToArray();
            previous = ids;
            AcadStandIn.Session.Write(ids.Length + " found");
            return new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(ids));
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = AcadStandIn.Picking.Select(document, "ALL", previous, filter);
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(ids));
        }
        public PromptSelectionResult SelectImplied() => implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(implied));
        public void SetImpliedSelection(ObjectId[] selectedObjects) { implied = selectedObjects ?? new ObjectId[0]; document.RaiseImpliedSelectionChanged(); }
        public void SetImpliedSelection(SelectionSet selectionSet) => SetImpliedSelection(selectionSet?.GetObjectIds());
        public PromptSelectionResult SelectPrevious() => previous.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(previous));
        public PromptSelectionResult SelectLast()
        {
            var id = AcadStandIn.Picking.Last(document);
            return id.IsNull ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(new[] { id }));
        }
        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2) => SelectWindow(pt1, pt2, null);
        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2, SelectionFilter filter) => Region(pt1, pt2, false, filter);
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2) => SelectCrossingWindow(pt1, pt2, null);
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter) => Region(pt1, pt2, true, filter);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon) => SelectWindowPolygon(polygon, null);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon, SelectionFilter filter) => Polygon(polygon, false, filter);
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon) => SelectCrossingPolygon(polygon, null);
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter) => Polygon(polygon, true, filter);
        public PromptSelectionResult SelectFence(Point3dCollection fence) => SelectFence(fence, null);
        public PromptSelectionResult SelectFence(Point3dCollection fence, SelectionFilter filter) => Polygon(fence, true, filter);
        // The corners of a window, polygon or fence are in the current UCS, as AutoCAD reads them.
        private PromptSelectionResult Region(Point3d a, Point3d b, bool crossing, SelectionFilter filter)
        {
            var corners = new[] { a, new Point3d(b.X, a.Y, a.Z), b, new Point3d(a.X, b.Y, b.Z) };
            var ids = AcadStandIn.Picking.InPolygon(document, corners.Select(p => p.TransformBy(CurrentUserCoordinateSystem)).ToArray(), crossing, filter);
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(ids));
        }
        private PromptSelectionResult Polygon(Point3dCollection poly, bool crossing, SelectionFilter filter)
        {
            var ids = AcadStandIn.Picking.InPolygon(document, poly.ToArray().Select(p => p.TransformBy(CurrentUserCoordinateSystem)).ToArray(), crossing, filter);
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(ids));
        }

        /// <summary>Runs AutoCAD commands synchronously; the arguments answer their prompts.</summary>
        public void Command(params object[] parameter) => AcadStandIn.Session.RunCommandArgs(document, parameter);
        /// <summary>
        /// The command runs to its end before this returns, and the CommandResult it gives is
        /// already complete, so an await on it continues at once. In AutoCAD, the awaited command
        /// can pause for user input before the continuation runs.
        /// </summary>
        public CommandResult CommandAsync(params object[] parameter) { Command(parameter); return new CommandResult(); }
        public void Zoom(ViewTableRecord view) => SetCurrentView(view);
        /// <summary>
        /// These conversions only flip the sign of Y, and PointToScreen ignores viewportNumber.
        /// AutoCAD maps between screen pixels and world coordinates through the view of the given
        /// viewport.
        /// </summary>
        public Point3d PointToWorld(System.Drawing.Point pt) => new Point3d(pt.X, -pt.Y, 0);
        public System.Drawing.Point PointToScreen(Point3d pt, int viewportNumber) => new System.Drawing.Point((int)pt.X, (int)-pt.Y);
        public event PointMonitorEventHandler PointMonitor;
        public event EventHandler EnteringQuiescentState;
        public event EventHandler LeavingQuiescentState;
        public event PromptSelectionResultEventHandler SelectionAdded;
        public event PromptSelectionResultEventHandler PromptedForSelection;
        public event EventHandler<PromptForEntityEndingEventArgs> PromptForEntityEnding;
    }

    public sealed partial class CommandResult : System.Runtime.CompilerServices.INotifyCompletion
    {
        public bool IsCompleted => true;
        public CommandResult GetAwaiter() => this;
        public void GetResult() { }
        public void OnCompleted(Action continuation) => continuation();
    }

    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);
    public partial class PointMonitorEventArgs : EventArgs { }
    public delegate void PromptSelectionResultEventHandler(object sender, EventArgs e);
    public partial class PromptForEntityEndingEventArgs : EventArgs { }
}
