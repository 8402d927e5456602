// Stand-in for the Revit API (Autodesk.Revit.DB, .DB.Structure, .Creation): only the members the
// ElnoVio Revit add-in calls, over an in-memory document. Not Autodesk's code.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public sealed class XYZ(double x, double y, double z)
    {
        public double X { get; } = x;
        public double Y { get; } = y;
        public double Z { get; } = z;

        public bool IsAlmostEqualTo(XYZ other) =>
            Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z)) < 1e-9;
    }

    public abstract class Curve;

    public sealed class Line : Curve
    {
        private Line() { }

        /// <summary>
        /// This stub rejects only endpoints within 1e-9 of each other and keeps no endpoints in the
        /// line; Revit also rejects lines shorter than its short-curve tolerance and keeps the
        /// endpoints.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => endpoint1.IsAlmostEqualTo(endpoint2)
            ? throw new ArgumentException("The curve is too short.")
            : new Line();
    }

    public sealed class ForgeTypeId;

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new();
    }

    /// <summary>Internal units are feet.</summary>
    public static class UnitUtils
    {
        /// <summary>
        /// Only millimeters convert here and any other unit throws, whereas Revit converts any
        /// supported unit.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => unitTypeId == UnitTypeId.Millimeters
            ? value / 304.8
            : throw new ArgumentException("The unit is not supported here.");
    }

    public enum BuiltInCategory { INVALID = -1, OST_StructuralColumns = -2001330, OST_StructuralFraming = -2001320 }

    public enum BuiltInParameter { FAMILY_TOP_LEVEL_PARAM = -1001111 }

    public sealed class ElementId(long value) : IEquatable<ElementId>
    {
        private readonly long _value = value;
        public bool Equals(ElementId? other) => other is not null && other._value == _value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => _value.GetHashCode();
        public static bool operator ==(ElementId? a, ElementId? b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }

    public abstract class Element
    {
        private static long _nextId = 100000;
        private readonly Dictionary<BuiltInParameter, Parameter> _parameters = new();

        protected Element(Document document, string name, BuiltInCategory category)
        {
            Document = document;
            Name = name;
            Category = category;
            Id = new ElementId(Interlocked.Increment(ref _nextId));
        }

        public Document Document { get; }
        public ElementId Id { get; }
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        public string Name { get; }
        public ElementId? LevelId { get; internal set; }
        internal BuiltInCategory Category { get; }

        public Parameter? get_Parameter(BuiltInParameter parameterId) => _parameters.GetValueOrDefault(parameterId);

        internal void AddParameter(BuiltInParameter id, Parameter parameter) => _parameters[id] = parameter;
    }

    public sealed class Parameter
    {
        public bool IsReadOnly { get; internal init; }
        public ElementId? AsElementId { get; private set; }

        public bool Set(ElementId value)
        {
            if (IsReadOnly) return false;
            AsElementId = value;
            return true;
        }
    }

    public sealed class Level(Document document, string name, double elevation) : Element(document, name, BuiltInCategory.INVALID)
    {
        /// <summary>Elevation in feet.</summary>
        public double Elevation { get; } = elevation;
    }

    public abstract class ElementType(Document document, string name, BuiltInCategory category) : Element(document, name, category);

    public sealed class FamilySymbol(Document document, string familyName, string name, BuiltInCategory category)
        : ElementType(document, name, category)
    {
        public string FamilyName { get; } = familyName;
        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.EnsureModifiable();
            IsActive = true;
        }
    }

    public sealed class FamilyInstance : Element
    {
        internal FamilyInstance(FamilySymbol symbol, Level level) : base(symbol.Document, symbol.Name, symbol.Category)
        {
            Symbol = symbol;
            LevelId = level.Id;
        }

        internal FamilySymbol Symbol { get; }
    }

    /// <summary>A project document held in memory; changes need an open transaction.</summary>
    public sealed class Document
    {
        internal readonly List<Element> Elements = [];
        internal Transaction? OpenTransaction;

        public Document(string title, string pathName)
        {
            Title = title;
            PathName = pathName;
            Create = new Creation.Document(this);
        }

        public string Title { get; }
        public string PathName { get; }
        public Creation.Document Create { get; }

        public void Regenerate() => EnsureModifiable();

        internal void EnsureModifiable()
        {
            if (OpenTransaction is null)
                throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
        }

        internal T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            OpenTransaction?.Added.Add(element);
            return element;
        }
    }

    /// <summary>Elements added in a transaction that is not committed are removed again.</summary>
    public sealed class Transaction(Document document, string name) : IDisposable
    {
        internal readonly List<Element> Added = [];
        private bool _started;

        public void Start()
        {
            if (document.OpenTransaction is not null) throw new InvalidOperationException($"{name}: another transaction is open.");
            document.OpenTransaction = this;
            _started = true;
        }

        public void Commit()
        {
            if (!_started) throw new InvalidOperationException("The transaction was not started.");
            Added.Clear();
            Close();
        }

        /// <summary>
        /// Rollback here removes only the elements added under this transaction; activated symbols
        /// and set parameters stay changed, whereas Revit undoes every change of a transaction that
        /// is not committed.
        /// </summary>
        public void Dispose()
        {
            if (!_started) return;
            document.Elements.RemoveAll(Added.Contains);
            Close();
        }

        private void Close()
        {
            _started = false;
            document.OpenTransaction = null;
        }
    }

    public sealed class FilteredElementCollector(Document document) : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements = document.Elements;

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _elements = _elements.Where(e => e.Category == category);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { Beam, Column }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public sealed class Document(DB.Document document)
    {
        /// <summary>
        /// The curve and the structural type are ignored here, unlike Revit, which places the
        /// instance along the curve.
        /// </summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(new FamilyInstance(symbol, level));

        /// <summary>
        /// The location is ignored here, unlike Revit, which places the instance at that point.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            var instance = new FamilyInstance(symbol, level);
            if (structuralType == StructuralType.Column)
                instance.AddParameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, new Parameter());
            return Place(instance);
        }

        private FamilyInstance Place(FamilyInstance instance)
        {
            document.EnsureModifiable();
            if (!instance.Symbol.IsActive) throw new InvalidOperationException("The family symbol is not active.");
            return document.Add(instance);
        }
    }
}
