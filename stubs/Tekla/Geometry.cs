// Stand-in for the Tekla Open API (Tekla.Structures, Tekla.Structures.Geometry3d,
// Tekla.Structures.Solid): only the members TeklaShim calls. Not Trimble's code.
using System.Collections.Generic;

namespace Tekla.Structures
{
    /// <summary>
    /// Tekla's Identifier also carries an integer ID. This stub keeps only the GUID.
    /// </summary>
    public sealed class Identifier
    {
        public Identifier(System.Guid guid) { GUID = guid; }
        public System.Guid GUID { get; }
    }
}

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class Vector : Point
    {
        public Vector(double x, double y, double z) : base(x, y, z) { }
        internal double Length() => System.Math.Sqrt(X * X + Y * Y + Z * Z);
        internal Vector Times(double f) => new Vector(X * f, Y * f, Z * f);
        internal Vector Cross(Vector v) => new Vector(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }

    /// <summary>
    /// Tekla's CoordinateSystem also has an Origin. This one holds only the two axes.
    /// </summary>
    public sealed class CoordinateSystem
    {
        internal CoordinateSystem(Vector axisX, Vector axisY) { AxisX = axisX; AxisY = axisY; }
        public Vector AxisX { get; }
        public Vector AxisY { get; }
    }
}

namespace Tekla.Structures.Solid
{
    using Tekla.Structures.Geometry3d;

    /// <summary>Walks a list the way the API's enumerators do: MoveNext first, then Current.</summary>
    public abstract class ListEnumerator<T>
    {
        private readonly IList<T> _items;
        private int _index = -1;
        protected ListEnumerator(IList<T> items) { _items = items; }
        public bool MoveNext() => ++_index < _items.Count;
        public T Current => _items[_index];
    }

    public sealed class FaceEnumerator : ListEnumerator<Face> { internal FaceEnumerator(IList<Face> f) : base(f) { } }
    public sealed class LoopEnumerator : ListEnumerator<Loop> { internal LoopEnumerator(IList<Loop> l) : base(l) { } }
    public sealed class VertexEnumerator : ListEnumerator<Point> { internal VertexEnumerator(IList<Point> v) : base(v) { } }

    /// <summary>A planar face with one outer loop.</summary>
    public sealed class Face
    {
        private readonly Loop _loop;
        internal Face(params Point[] vertices) { _loop = new Loop(vertices); }
        public LoopEnumerator GetLoopEnumerator() => new LoopEnumerator(new[] { _loop });
    }

    public sealed class Loop
    {
        private readonly Point[] _vertices;
        internal Loop(Point[] vertices) { _vertices = vertices; }
        public VertexEnumerator GetVertexEnumerator() => new VertexEnumerator(_vertices);
    }
}
