// Stand-in for the Tekla Open API (Tekla.Structures.Model and its UI and Operations namespaces) and
// for Tekla Structures itself: one in-memory model, always connected and open, shared by every
// Model instance in the process. Only the members TeklaShim calls. Not Trimble's code.
//
// What a person does in Tekla comes from outside the process:
//   selected.txt in the model folder (ModelPath) GUIDs of the selected objects, separated by commas,
//                                                spaces or new lines, read at each call
//   TEKLA_STUB_PICKED_POINTS (environment)       points the user picks, in order, as "x,y,z;x,y,z"
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>The objects of the open model.</summary>
    internal static class ModelStore
    {
        internal static readonly List<ModelObject> Objects = new List<ModelObject>();

        /// <summary>The model folder, which holds selected.txt.</summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "TeklaStructuresModels", "StandInModel");
    }

    public sealed class ModelInfo
    {
        public string ModelName { get; internal set; }
        public string ModelPath { get; internal set; }
    }

    public sealed class Model
    {
        /// <summary>
        /// Always true, even though nothing runs outside this process. In Tekla this is false when
        /// no Tekla Structures is running.
        /// </summary>
        public bool GetConnectionStatus() => true;

        public ModelInfo GetInfo() => new ModelInfo
        {
            ModelName = "StandInModel",
            ModelPath = Directory.CreateDirectory(ModelStore.Folder).FullName
        };

        /// <summary>
        /// Does nothing, because every change is already in ModelStore.
        /// </summary>
        public bool CommitChanges() => true;

        public ModelObjectSelector GetModelObjectSelector() => new ModelObjectSelector();

        public ModelObject SelectModelObject(Identifier id)
        {
            lock (ModelStore.Objects) return ModelStore.Objects.FirstOrDefault(o => o.Identifier.GUID == id.GUID);
        }
    }

    /// <summary>Saves the open model: its objects' types and GUIDs go to model.txt in the model folder.</summary>
    public sealed class ModelHandler
    {
        public bool Save(string comment, string user)
        {
            lock (ModelStore.Objects)
                File.WriteAllLines(Path.Combine(Directory.CreateDirectory(ModelStore.Folder).FullName, "model.txt"),
                    new[] { $"{user}: {comment}" }.Concat(ModelStore.Objects.Select(o => o.GetType().Name + " " + o.Identifier.GUID)));
            return true;
        }
    }

    public sealed class ModelObjectSelector
    {
        /// <summary>
        /// Only BEAM is supported here. The result is a copy made under the lock, so later inserts
        /// or deletes do not change it.
        /// </summary>
        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type)
        {
            lock (ModelStore.Objects)
                return new ModelObjectEnumerator(ModelStore.Objects.Where(o => type == ModelObject.ModelObjectEnum.BEAM && o is Beam).ToList());
        }
    }

    public sealed class ModelObjectEnumerator : Tekla.Structures.Solid.ListEnumerator<ModelObject>
    {
        internal ModelObjectEnumerator(IList<ModelObject> objects) : base(objects) { }
    }

    public abstract class ModelObject
    {
        public enum ModelObjectEnum { BEAM }

        public Identifier Identifier { get; private set; } = new Identifier(Guid.Empty);

        /// <summary>Keeps the object in the model under a new GUID.</summary>
        public bool Insert()
        {
            Identifier = new Identifier(Guid.NewGuid());
            lock (ModelStore.Objects) ModelStore.Objects.Add(this);
            return true;
        }

        public bool Delete()
        {
            lock (ModelStore.Objects) return ModelStore.Objects.Remove(this);
        }
    }

    public sealed class Profile { public string ProfileString { get; set; } }
    public sealed class Material { public string MaterialString { get; set; } }
    public sealed class Chamfer { }

    public sealed class Position
    {
        public enum DepthEnum { MIDDLE }
        public enum PlaneEnum { MIDDLE }
        public enum RotationEnum { FRONT }
        public DepthEnum Depth { get; set; }
        public PlaneEnum Plane { get; set; }
        public RotationEnum Rotation { get; set; }
        public double RotationOffset { get; set; }
    }

    public abstract class Part : ModelObject
    {
        public enum CastUnitTypeEnum { CAST_IN_PLACE }
        public string Name { get; set; }
        public string Class { get; set; }
        public Profile Profile { get; } = new Profile();
        public Material Material { get; } = new Material();
        public Position Position { get; } = new Position();
        public CastUnitTypeEnum CastUnitType { get; set; }

        /// <summary>The part's box: a corner and its three edges.</summary>
        internal abstract (Point corner, Vector x, Vector y, Vector z) Box();

        /// <summary>
        /// Tekla returns the part's real shape, with cuts and profile geometry. This stub always
        /// gives a plain six-faced box.
        /// </summary>
        public Solid GetSolid()
        {
            var (o, x, y, z) = Box();
            Point P(double a, double b, double c) => new Point(o.X + a * x.X + b * y.X + c * z.X, o.Y + a * x.Y + b * y.Y + c * z.Y, o.Z + a * x.Z + b * y.Z + c * z.Z);
            return new Solid(new[]
            {
                new Tekla.Structures.Solid.Face(P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0)),
                new Tekla.Structures.Solid.Face(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1)),
                new Tekla.Structures.Solid.Face(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1)),
                new Tekla.Structures.Solid.Face(P(0, 1, 0), P(1, 1, 0), P(1, 1, 1), P(0, 1, 1)),
                new Tekla.Structures.Solid.Face(P(0, 0, 0), P(0, 1, 0), P(0, 1, 1), P(0, 0, 1)),
                new Tekla.Structures.Solid.Face(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1)),
            });
        }

        /// <summary>The numbers of a profile such as "HEA200", "400x600" or "PL20*200".</summary>
        internal double[] ProfileSizes() =>
            Regex.Matches(Profile.ProfileString ?? "", @"\d+(\.\d+)?").Cast<Match>()
                .Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
    }

    public sealed class Beam : Part
    {
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }

        public CoordinateSystem GetCoordinateSystem()
        {
            var axis = Along().Times(1 / Along().Length());
            var side = new Vector(0, 0, 1).Cross(axis);
            return new CoordinateSystem(axis, side.Length() < 1e-9 ? new Vector(1, 0, 0) : side.Times(1 / side.Length()));
        }

        private Vector Along() => new Vector(EndPoint.X - StartPoint.X, EndPoint.Y - StartPoint.Y, EndPoint.Z - StartPoint.Z);

        /// <summary>Along the axis from the start point, the profile's width and height centred on it.</summary>
        internal override (Point, Vector, Vector, Vector) Box()
        {
            var cs = GetCoordinateSystem();
            var sizes = ProfileSizes();
            // The first two numbers in the profile are used as width and height, and a single
            // number serves as both: "HEA200" gives 200 by 200. Tekla uses the catalog shape of
            // the profile instead.
            var width = sizes.Length > 0 ? sizes[0] : 0;
            var height = sizes.Length > 1 ? sizes[1] : width;
            var across = cs.AxisY.Times(width);
            var up = cs.AxisX.Cross(cs.AxisY).Times(height);
            var corner = new Point(StartPoint.X - (across.X + up.X) / 2, StartPoint.Y - (across.Y + up.Y) / 2, StartPoint.Z - (across.Z + up.Z) / 2);
            return (corner, Along(), across, up);
        }
    }

    public sealed class ContourPoint : Point
    {
        /// <summary>
        /// The chamfer is ignored, though Tekla's ContourPoint keeps it as its Chamfer.
        /// </summary>
        public ContourPoint(Point point, Chamfer chamfer) : base(point.X, point.Y, point.Z) { }
    }

    public sealed class Contour
    {
        public ArrayList ContourPoints { get; } = new ArrayList();
        public void AddContourPoint(ContourPoint point) => ContourPoints.Add(point);
    }

    public sealed class ContourPlate : Part
    {
        public Contour Contour { get; } = new Contour();
        public bool AddContourPoint(ContourPoint point) { Contour.AddContourPoint(point); return true; }

        /// <summary>The contour's bounding box, as thick as the plate profile.</summary>
        internal override (Point, Vector, Vector, Vector) Box()
        {
            var pts = Contour.ContourPoints.Cast<Point>().ToList();
            var sizes = ProfileSizes();
            return (new Point(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                new Vector(pts.Max(p => p.X) - pts.Min(p => p.X), 0, 0),
                new Vector(0, pts.Max(p => p.Y) - pts.Min(p => p.Y), 0),
                new Vector(0, 0, sizes.Length > 0 ? sizes[0] : 0));
        }
    }

    public class BoltGroup : ModelObject
    {
        public ArrayList BoltPositions { get; } = new ArrayList();
        public double BoltSize { get; set; }
        public string BoltStandard { get; set; }
    }

    public class BaseWeld : ModelObject
    {
        public enum WeldTypeEnum { WELD_TYPE_NONE, WELD_TYPE_FILLET }
        public double SizeAbove { get; set; }
        public double SizeBelow { get; set; }
        public WeldTypeEnum TypeAbove { get; set; }
        public WeldTypeEnum TypeBelow { get; set; }
        public ModelObject MainObject { get; set; }
        public ModelObject SecondaryObject { get; set; }
    }

    public sealed class Polygon { public ArrayList Points { get; } = new ArrayList(); }

    public sealed class PolygonWeld : BaseWeld { public Polygon Polygon { get; } = new Polygon(); }

    public sealed class Solid
    {
        private readonly IList<Tekla.Structures.Solid.Face> _faces;
        internal Solid(IList<Tekla.Structures.Solid.Face> faces) { _faces = faces; }
        public Tekla.Structures.Solid.FaceEnumerator GetFaceEnumerator() => new Tekla.Structures.Solid.FaceEnumerator(_faces);
    }
}
