// Stand-in for the Tekla Open API's rebar objects (Tekla.Structures.Model) and the UI and Operations
// namespaces: only the members TeklaShim calls. Rebar objects are kept in the in-memory model as
// they are given, except a rebar set whose size is not a positive diameter, which is refused as
// Tekla refuses a size its catalog lacks. Not Trimble's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public sealed class RebarProperties
    {
        public string Name { get; set; }
        public string Grade { get; set; }
        public double BendingRadius { get; set; }
        public int Class { get; set; }
        public string Size { get; set; }
    }

    public sealed class RebarSet : ModelObject
    {
        public Part FatherPart { get; set; }
        public RebarProperties RebarProperties { get; } = new RebarProperties();
        public int LayerOrderNumber { get; set; }
        public List<RebarLegFace> LegFaces { get; } = new List<RebarLegFace>();
        public List<RebarGuideline> Guidelines { get; } = new List<RebarGuideline>();

        public new bool Insert() =>
            double.TryParse(RebarProperties.Size, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) && size > 0 && base.Insert();
    }

    public sealed class RebarLegFace
    {
        public int LayerOrderNumber { get; set; }
        public double AdditonalOffset { get; set; }
        public bool Reversed { get; set; }
        public Contour Contour { get; } = new Contour();
    }

    public sealed class RebarGuideline
    {
        public RebarSpacing Spacing { get; set; }
        public Contour Curve { get; } = new Contour();
    }

    public sealed class RebarSpacing
    {
        public enum SpacingType { TARGET_SPACE }
        public enum ExcludeTypeEnum { EXCLUDE_TYPE_NONE, EXCLUDE_TYPE_BOTH }

        public sealed class Offset
        {
            public Offset(bool isAbsolute, double value) { }
        }

        public ExcludeTypeEnum ExcludeType { get; set; }

        /// <summary>
        /// Every argument is ignored, and the spacing returned holds none of them, unlike Tekla.
        /// </summary>
        public static RebarSpacing Create(SpacingType type, Offset startOffset, Offset endOffset, double spacing) => new RebarSpacing();
    }

    public sealed class RebarHookData
    {
        public enum RebarHookShapeEnum { HOOK_90_DEGREES, HOOK_135_DEGREES, CUSTOM_HOOK }
        public RebarHookShapeEnum Shape { get; set; }
        public double Length { get; set; }
        public double Angle { get; set; }
        public double Rotation { get; set; }
    }

    public sealed class RebarLengthAdjustmentDataNullable
    {
        public enum LengthAdjustmentTypeEnum { LEG_LENGTH }
        public LengthAdjustmentTypeEnum AdjustmentType { get; set; }
        public double AdjustmentLength { get; set; }
    }

    public sealed class RebarEndDetailModifier : ModelObject
    {
        public enum EndTypeEnum { START }
        public ModelObject Father { get; set; }
        public EndTypeEnum EndType { get; set; }
        public RebarHookData RebarHook { get; } = new RebarHookData();
        public RebarLengthAdjustmentDataNullable RebarLengthAdjustment { get; } = new RebarLengthAdjustmentDataNullable();
        public Contour Curve { get; } = new Contour();
    }
}

namespace Tekla.Structures.Model.UI
{
    /// <summary>The objects the user has selected: the GUIDs in the model folder's selected.txt.</summary>
    public sealed class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects()
        {
            var file = Path.Combine(ModelStore.Folder, "selected.txt");
            var ids = (File.Exists(file) ? File.ReadAllText(file) : "")
                .Split(new[] { ',', ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
            lock (ModelStore.Objects)
                return new ModelObjectEnumerator(ModelStore.Objects.Where(o => ids.Contains(o.Identifier.GUID)).ToList());
        }
    }

    /// <summary>The points the user picks, in order: TEKLA_STUB_PICKED_POINTS. None left is an interrupted pick.</summary>
    public sealed class Picker
    {
        /// <summary>
        /// One static count serves every Picker in the process. Points already used are never
        /// picked again, and each call reads the environment variable afresh.
        /// </summary>
        private static int _picked;

        public Point PickPoint(string prompt)
        {
            var points = (Environment.GetEnvironmentVariable("TEKLA_STUB_PICKED_POINTS") ?? "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (_picked >= points.Length)
                throw new ApplicationException($"User interrupted: {prompt}");
            var xyz = points[_picked++].Split(',').Select(v => double.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new Point(xyz[0], xyz[1], xyz[2]);
        }
    }
}

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        /// <summary>Moves a beam's or plate's points by the vector.</summary>
        public static bool MoveObject(ModelObject modelObject, Vector vector)
        {
            // Only beams and contour plates are moved, and any other object gives false, though
            // Tekla's MoveObject also moves other model objects. The points are changed in place,
            // with no Modify call.
            IEnumerable<Point> points = modelObject switch
            {
                Beam beam => new[] { beam.StartPoint, beam.EndPoint },
                ContourPlate plate => plate.Contour.ContourPoints.Cast<Point>(),
                _ => null
            };
            if (points == null) return false;
            foreach (var p in points)
            {
                p.X += vector.X;
                p.Y += vector.Y;
                p.Z += vector.Z;
            }
            return true;
        }
    }
}
