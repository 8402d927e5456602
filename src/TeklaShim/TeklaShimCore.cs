/*
 * Runs named actions against a live Tekla Structures model and answers each with a JSON string.
 * Execute passes an action name and its JSON payload to one handler. Most handlers first call
 * IsConnectedCore, which reuses or rebuilds the shared Model in _model, then read fields through
 * GetDouble and GetString, query or change the model, and call CommitChanges after changes. The
 * read handlers turn beams, plates, bolt groups and welds into anonymous objects for
 * serialization, taking some outlines from part solids. The foundation action asks the user for
 * two points, inserts two concrete beams, then builds rebar sets and hooks through the helper
 * methods at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;

namespace TeklaShim
{
    /// <summary>
    /// Keeps one Model connection in _model across calls, so later actions reuse it unless a status
    /// check finds it lost and replaces it.
    /// </summary>
    internal class TeklaShimCore
    {
        /// <summary>
        /// Shared by every handler. It is null until first use and is set back to null or replaced
        /// whenever a status check reports the connection gone.
        /// </summary>
        private Model _model;

        /// <summary>
        /// Matches the action name exactly and case-sensitively. Each handler returns its reply
        /// already serialized as JSON. An unknown name throws NotSupportedException instead of
        /// returning an error object. Only the handlers that read a payload receive it.
        /// </summary>
        public string Execute(string action, string payloadJson)
        {
            switch (action)
            {
                case "IsConnected": return HandleIsConnected();
                case "CreateBeam": return HandleCreateBeam(payloadJson);
                case "CreatePlate": return HandleCreatePlate(payloadJson);
                case "GetElements": return HandleGetElements(payloadJson);
                case "GetSelectedElements": return HandleGetSelectedElements();
                case "GetSelectedConnection": return HandleGetSelectedConnection();
                case "PickPoint": return HandlePickPoint();
                case "DeleteElement": return HandleDeleteElement(payloadJson);
                case "MoveElement": return HandleMoveElement(payloadJson);
                case "GetModelInfo": return HandleGetModelInfo();
                case "SaveModel": return HandleSaveModel();
                case "InsertFoundation": return HandleInsertFoundation(payloadJson);
                default: throw new NotSupportedException($"Unknown action: {action}");
            }
        }

        /// <summary>
        /// Unlike the other handlers, this one catches every exception and reports failure as
        /// connected=false with an error text, so a connection probe gets a reply instead of an
        /// exception.
        /// </summary>
        private string HandleIsConnected()
        {
            bool ok;
            string modelName = null;
            string error = null;

            try
            {
                // A Model whose status has turned false is dropped first, so a new one is built
                // below rather than reusing a dead connection.
                if (_model != null && !_model.GetConnectionStatus())
                    _model = null;
                if (_model == null)
                    _model = new Model();
                ok = _model.GetConnectionStatus();
                if (ok)
                    modelName = _model.GetInfo().ModelName;
                else
                {
                    error = "GetConnectionStatus() returned false — is a model open in Tekla?";
                    // Clearing _model on failure makes the next call start from a fresh Model
                    // instead of re-checking this one.
                    _model = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception from building the Model or reading its info goes into the reply.
                // _model is cleared so the next probe starts over.
                ok = false;
                error = $"Exception: {ex.GetType().Name} — {ex.Message}";
                _model = null;
            }

            // All three keys are always present: modelName is null when not connected, and error
            // is null when connected.
            return JsonSerializer.Serialize(new { connected = ok, modelName, error });
        }

        /// <summary>
        /// Uses the same reconnect steps as HandleIsConnected but returns only the status and lets
        /// exceptions propagate. On a false status _model is kept, and the first check of the next
        /// call replaces it.
        /// </summary>
        private bool IsConnectedCore()
        {
            if (_model != null && !_model.GetConnectionStatus())
                _model = null;
            if (_model == null)
                _model = new Model();
            return _model.GetConnectionStatus();
        }

        /// <summary>
        /// Throws rather than returning false when disconnected, so a create request always ends in
        /// either a GUID or an exception.
        /// </summary>
        private string HandleCreateBeam(string payloadJson)
        {
            if (!IsConnectedCore())
                throw new InvalidOperationException("Not connected to Tekla Structures. Make sure Tekla is running and a model is open.");

            // Each coordinate defaults to 0 when its field is missing. Name, class, profile and
            // material fall back to fixed defaults when they are missing or not strings.
            using var doc = JsonDocument.Parse(payloadJson);
            var el = doc.RootElement;

            // Nested initializers such as Profile = { ... } set properties on the objects the Beam
            // already holds rather than assigning new ones. The position is centred in depth and
            // plane with front rotation.
            var beam = new Beam
            {
                StartPoint = new Point(
                    GetDouble(el, "startX"),
                    GetDouble(el, "startY"),
                    GetDouble(el, "startZ")),
                EndPoint = new Point(
                    GetDouble(el, "endX"),
                    GetDouble(el, "endY"),
                    GetDouble(el, "endZ")),
                Name = GetString(el, "name") ?? "BEAM",
                Class = GetString(el, "class") ?? "1",
                Profile = { ProfileString = GetString(el, "profile") ?? "HEA200" },
                Material = { MaterialString = GetString(el, "material") ?? "S355" },
                Position = {
                    Depth = Tekla.Structures.Model.Position.DepthEnum.MIDDLE,
                    Plane = Tekla.Structures.Model.Position.PlaneEnum.MIDDLE,
                    Rotation = Tekla.Structures.Model.Position.RotationEnum.FRONT
                }
            };

            // Apply rotation offset if provided
            var rotation = GetDouble(el, "rotation");
            // A zero or missing rotation leaves RotationOffset at the value the Beam already has.
            if (rotation != 0)
                beam.Position.RotationOffset = rotation;

            // Insert must succeed before CommitChanges runs; a refused insert throws, and this
            // call commits nothing.
            if (!beam.Insert())
                throw new InvalidOperationException("Tekla refused to insert the beam. Check profile and material exist in catalog.");

            _model.CommitChanges();

            var guid = beam.Identifier.GUID;
            // The GUID is serialized as a JSON string, so the reply is a quoted GUID rather than
            // an object.
            return JsonSerializer.Serialize(guid.ToString());
        }

        private string HandleCreatePlate(string payloadJson)
        {
            if (!IsConnectedCore())
                throw new InvalidOperationException("Not connected to Tekla Structures. Make sure Tekla is running and a model is open.");

            using var doc = JsonDocument.Parse(payloadJson);
            var el = doc.RootElement;

            var plate = new ContourPlate();
            // The thickness is formatted with the invariant culture, so 12.5 is "PL12.5" on any locale.
            plate.Profile.ProfileString = $"PL{GetDouble(el, "thickness").ToString(CultureInfo.InvariantCulture)}";
            // Material and class default as for beams. A missing thickness gives the profile
            // "PL0".
            plate.Material.MaterialString = GetString(el, "material") ?? "S355";
            plate.Class = GetString(el, "class") ?? "1";

            // Without a contour property the plate gets no points. When the property is present it
            // must be an array, since EnumerateArray throws otherwise, and any missing x, y or z
            // inside a point reads as 0.
            if (el.TryGetProperty("contour", out var contour))
            {
                foreach (var pt in contour.EnumerateArray())
                {
                    // Each point is added in array order with a null chamfer, so the JSON order
                    // defines the outline.
                    plate.AddContourPoint(new ContourPoint(
                        new Point(
                            GetDouble(pt, "x"),
                            GetDouble(pt, "y"),
                            GetDouble(pt, "z")),
                        null));
                }
            }

            // The insert result gates the commit, as it does for beams.
            if (!plate.Insert())
                throw new InvalidOperationException("Tekla refused to insert the plate.");

            _model.CommitChanges();

            var guid = plate.Identifier.GUID;
            return JsonSerializer.Serialize(guid.ToString());
        }

        /// <summary>
        /// Lists beams from the whole model, filtered by optional fields. A disconnected model
        /// gives an empty array rather than an error.
        /// </summary>
        private string HandleGetElements(string payloadJson)
        {
            if (!IsConnectedCore())
                return JsonSerializer.Serialize(Array.Empty<object>());

            using var doc = JsonDocument.Parse(payloadJson);
            var el = doc.RootElement;

            // Each filter is active only when its field is a JSON string; a missing or non-string
            // field turns that filter off.
            string elementType = GetString(el, "elementType");
            string profile = GetString(el, "profile");
            string material = GetString(el, "material");
            string userClass = GetString(el, "class");
            // maxCount caps the number of results, and a missing or non-number field means no cap.
            // A non-integer or out-of-range number makes GetInt32 throw. A value of 0 or below
            // yields an empty array.
            int maxCount = el.TryGetProperty("maxCount", out var mc) && mc.ValueKind == JsonValueKind.Number ? mc.GetInt32() : int.MaxValue;

            var results = new List<object>();
            // Only objects of type BEAM are enumerated, so contour plates, bolts and welds never
            // appear here.
            var en = _model.GetModelObjectSelector().GetAllObjectsWithType(Tekla.Structures.Model.ModelObject.ModelObjectEnum.BEAM);

            // The loop stops as soon as results reaches maxCount. For example, maxCount 2 returns
            // the first two beams that pass every filter.
            while (en.MoveNext() && results.Count < maxCount)
            {
                if (en.Current is not Beam beam) continue;

                // An elementType other than "BEAM" (in any case) rejects every beam, so such a
                // request returns an empty array.
                if (elementType != null && !string.Equals("BEAM", elementType, StringComparison.OrdinalIgnoreCase)) continue;
                // Profile matching is a case-insensitive prefix test: the filter "hea" matches
                // "HEA200". A beam with no profile string never matches.
                if (profile != null && !(beam.Profile.ProfileString?.StartsWith(profile, StringComparison.OrdinalIgnoreCase) ?? false)) continue;
                // Material and class must match the whole value, ignoring case.
                if (material != null && !string.Equals(beam.Material.MaterialString, material, StringComparison.OrdinalIgnoreCase)) continue;
                if (userClass != null && !string.Equals(beam.Class, userClass, StringComparison.OrdinalIgnoreCase)) continue;

                // Each record carries the beam's GUID, profile, material, class and its stored
                // start and end coordinates, flattened into separate fields.
                results.Add(new
                {
                    id = beam.Identifier.GUID.ToString(),
                    type = "BEAM",
                    profile = beam.Profile.ProfileString,
                    material = beam.Material.MaterialString,
                    userClass = beam.Class,
                    startX = beam.StartPoint.X,
                    startY = beam.StartPoint.Y,
                    startZ = beam.StartPoint.Z,
                    endX = beam.EndPoint.X,
                    endY = beam.EndPoint.Y,
                    endZ = beam.EndPoint.Z
                });
            }

            return JsonSerializer.Serialize(results);
        }

        /// <summary>
        /// Reports the beams currently selected in the Tekla user interface, in the same shape as
        /// GetElements but with no filters or cap. Other selected object types are skipped, and a
        /// disconnected model yields an empty array.
        /// </summary>
        private string HandleGetSelectedElements()
        {
            if (!IsConnectedCore())
                return JsonSerializer.Serialize(Array.Empty<object>());

            var results = new List<object>();
            // The selector from the UI namespace supplies the user's current selection, unlike the
            // model selector used by GetElements.
            var selector = new Tekla.Structures.Model.UI.ModelObjectSelector();
            ModelObjectEnumerator objects = selector.GetSelectedObjects();

            while (objects.MoveNext())
            {
                if (objects.Current is not Beam beam) continue;

                results.Add(new
                {
                    id = beam.Identifier.GUID.ToString(),
                    type = "BEAM",
                    profile = beam.Profile.ProfileString,
                    material = beam.Material.MaterialString,
                    userClass = beam.Class,
                    startX = beam.StartPoint.X,
                    startY = beam.StartPoint.Y,
                    startZ = beam.StartPoint.Z,
                    endX = beam.EndPoint.X,
                    endY = beam.EndPoint.Y,
                    endZ = beam.EndPoint.Z
                });
            }

            return JsonSerializer.Serialize(results);
        }

        // Lets the user pick one point in the Tekla 3D view (e.g. the joint
        // the member forces are applied at) for the JointLib calculation.
        // Blocks on the user's click (Escape cancels => exception).
        private string HandlePickPoint()
        {
            // No connection check runs before picking. The picked point's coordinates are returned
            // as an object with x, y and z.
            var picker = new Tekla.Structures.Model.UI.Picker();
            Point p = picker.PickPoint("JointLib: selecteaza punctul de aplicare al eforturilor");

            return JsonSerializer.Serialize(new
            {
                x = p.X,
                y = p.Y,
                z = p.Z
            });
        }

        // Extracts a whole selected connection assembly: members (BEAM),
        // plates (contour points), bolt groups, welds, and connection info.
        private string HandleGetSelectedConnection()
        {
            // Throws when disconnected instead of returning empty lists.
            if (!IsConnectedCore())
                throw new InvalidOperationException("Not connected to Tekla Structures. Deschide un model și selectează piesele nodului.");

            // Selected objects are sorted into four lists. Anything unsupported or failing is
            // recorded in skipped, which becomes the reply's note.
            var members = new List<object>();
            var plates = new List<object>();
            var bolts = new List<object>();
            var welds = new List<object>();
            var skipped = new List<string>();

            var selector = new Tekla.Structures.Model.UI.ModelObjectSelector();
            ModelObjectEnumerator objects = selector.GetSelectedObjects();

            while (objects.MoveNext())
            {
                var mo = objects.Current;
                if (mo == null) continue;
                // Each object is extracted inside its own try, so one failing object is recorded
                // in skipped while the rest of the selection is still processed.
                try
                {
                    // Case order matters because the first matching case wins. A Beam with a plate
                    // profile goes to plates before the general Beam case, and every BaseWeld
                    // subtype lands in welds.
                    switch (mo)
                    {
                        case ContourPlate cp:
                            plates.Add(ExtractPlate(cp));
                            break;
                        // A beam whose profile starts with "PL" is reported as a plate. Its
                        // outline comes from its solid, since a beam has no contour points.
                        case Beam b when IsPlateProfile(b.Profile.ProfileString):
                            plates.Add(ExtractBeamPlate(b));
                            break;
                        case Beam b:
                            members.Add(ExtractMember(b));
                            break;
                        case BoltGroup bg:
                            bolts.Add(ExtractBolts(bg));
                            break;
                        case BaseWeld w:
                            welds.Add(ExtractWeld(w));
                            break;
                        default:
                            // Unsupported objects are listed by class name, so the caller can see
                            // what was left out.
                            skipped.Add("Ignorat (neacceptat inca): " + mo.GetType().Name);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The entry pairs the failing object's type name with the exception message,
                    // separated by ": ".
                    skipped.Add(mo.GetType().Name + ": " + ex.Message);
                }
            }

            string modelName = null;
            // A failure to read the model name leaves it null rather than failing the whole reply.
            try { modelName = _model.GetInfo().ModelName; }
            catch { }

            // note is null when nothing was skipped. Otherwise the entries are joined with "; ",
            // so two skipped objects give a single text holding both.
            return JsonSerializer.Serialize(new
            {
                modelName,
                members,
                plates,
                bolts,
                welds,
                note = skipped.Count > 0 ? string.Join("; ", skipped) : null
            });
        }

        /// <summary>
        /// Builds the member record: identity, profile, material, class, end points, local axes and
        /// solid faces. The role is always "connected".
        /// </summary>
        private static object ExtractMember(Beam b)
        {
            object xAxis = null, yAxis = null;
            try
            {
                // The X and Y axes come from the beam's coordinate system. If that is null or
                // throws, both axes stay null and are serialized as null.
                var cs = b.GetCoordinateSystem();
                if (cs != null)
                {
                    xAxis = new { x = cs.AxisX.X, y = cs.AxisX.Y, z = cs.AxisX.Z };
                    yAxis = new { x = cs.AxisY.X, y = cs.AxisY.Y, z = cs.AxisY.Z };
                }
            }
            catch { /* axes are advisory; the server infers U if missing */ }

            return new
            {
                id = b.Identifier.GUID.ToString(),
                profile = b.Profile.ProfileString,
                material = b.Material.MaterialString,
                userClass = b.Class,
                start = new { x = b.StartPoint.X, y = b.StartPoint.Y, z = b.StartPoint.Z },
                end = new { x = b.EndPoint.X, y = b.EndPoint.Y, z = b.EndPoint.Z },
                xAxis,
                yAxis,
                faces = GetSolidFaces(b),
                role = "connected"
            };
        }

        /// <summary>
        /// Returns one polygon per solid face, each being the vertex list of the face's first loop.
        /// The declared return type is object, but the value returned is always a list of point
        /// lists.
        /// </summary>
        private static object GetSolidFaces(Part part)
        {
            var faces = new List<object>();
            try
            {
                Solid solid = part.GetSolid();
                if (solid == null) return faces;
                Tekla.Structures.Solid.FaceEnumerator fe = solid.GetFaceEnumerator();
                while (fe.MoveNext())
                {
                    Tekla.Structures.Solid.Face face = fe.Current;
                    if (face == null) continue;
                    Tekla.Structures.Solid.LoopEnumerator le = face.GetLoopEnumerator();
                    // Only the first loop of each face is read; any further loops on the same face
                    // are ignored.
                    if (!le.MoveNext()) continue;
                    Tekla.Structures.Solid.Loop loop = le.Current;
                    if (loop == null) continue;
                    var pts = new List<object>();
                    Tekla.Structures.Solid.VertexEnumerator ve = loop.GetVertexEnumerator();
                    while (ve.MoveNext())
                    {
                        Point v = ve.Current;
                        if (v != null) pts.Add(new { x = v.X, y = v.Y, z = v.Z });
                    }
                    // Fewer than three vertices cannot form a polygon, so such loops are dropped.
                    if (pts.Count >= 3)
                        faces.Add(pts);
                }
            }
            catch { /* faces are advisory; bbox fallback exists downstream */ }
            // Because faces fills as the loop runs, an exception part-way through returns the
            // faces gathered so far rather than an empty list.
            return faces;
        }

        /// <summary>
        /// The outline here is the plate's defining contour points, not its solid. The thickness is
        /// parsed from the profile string.
        /// </summary>
        private static object ExtractPlate(ContourPlate cp)
        {
            var contour = new List<object>();
            // Contour points are reported in their stored order as x, y and z only; chamfer data
            // is not included.
            foreach (ContourPoint cpt in cp.Contour.ContourPoints)
                contour.Add(new { x = cpt.X, y = cpt.Y, z = cpt.Z });

            return new
            {
                id = cp.Identifier.GUID.ToString(),
                profile = cp.Profile.ProfileString,
                thickness = ParseThickness(cp.Profile.ProfileString),
                material = cp.Material.MaterialString,
                userClass = cp.Class,
                contour
            };
        }

        /// <summary>
        /// Bolt positions come from BoltPositions. If reading or casting them fails, the list keeps
        /// whatever points were added before the failure.
        /// </summary>
        private static object ExtractBolts(BoltGroup bg)
        {
            var positions = new List<object>();
            try
            {
                ArrayList ap = bg.BoltPositions;
                if (ap != null)
                {
                    // foreach casts each ArrayList item to Point. A non-Point item throws
                    // InvalidCastException, which the catch below absorbs.
                    foreach (Point p in ap)
                        positions.Add(new { x = p.X, y = p.Y, z = p.Z });
                }
            }
            catch { }

            return new
            {
                id = bg.Identifier.GUID.ToString(),
                boltSize = bg.BoltSize,
                boltStandard = bg.BoltStandard,
                positions
            };
        }

        /// <summary>
        /// Records a weld's sizes, types and the GUIDs of its main and secondary parts. Only a
        /// PolygonWeld with a polygon yields points.
        /// </summary>
        private static object ExtractWeld(BaseWeld w)
        {
            var points = new List<object>();
            try
            {
                if (w is PolygonWeld pw && pw.Polygon != null && pw.Polygon.Points != null)
                {
                    foreach (Point p in pw.Polygon.Points)
                        points.Add(new { x = p.X, y = p.Y, z = p.Z });
                }
            }
            catch { }

            // Weld types are sent as enum integers. points is null rather than an empty array when
            // no points were read, and each part GUID is null when that part is missing.
            return new
            {
                id = w.Identifier.GUID.ToString(),
                type = w.GetType().Name,
                sizeAbove = w.SizeAbove,
                sizeBelow = w.SizeBelow,
                typeAbove = (int)w.TypeAbove,
                typeBelow = (int)w.TypeBelow,
                mainObject = w.MainObject != null ? w.MainObject.Identifier.GUID.ToString() : null,
                secondaryObject = w.SecondaryObject != null ? w.SecondaryObject.Identifier.GUID.ToString() : null,
                points = points.Count > 0 ? points : null
            };
        }

        /// <summary>
        /// Leading whitespace and letter case are ignored, so " pl10*200" counts as a plate
        /// profile; null or empty never does.
        /// </summary>
        private static bool IsPlateProfile(string profile)
        {
            if (string.IsNullOrEmpty(profile)) return false;
            return profile.TrimStart().StartsWith("PL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the same record shape as ExtractPlate, so callers see one plate format for both
        /// Tekla types. The contour is the largest face of the beam's solid.
        /// </summary>
        private static object ExtractBeamPlate(Beam b)
        {
            return new
            {
                id = b.Identifier.GUID.ToString(),
                profile = b.Profile.ProfileString,
                thickness = ParseThickness(b.Profile.ProfileString),
                material = b.Material.MaterialString,
                userClass = b.Class,
                contour = GetPlateContour(b)
            };
        }

        /// <summary>
        /// Chooses the face whose first loop has the greatest area and returns that loop's
        /// vertices. For a thin plate this is one of its broad faces rather than an edge face.
        /// </summary>
        private static List<object> GetPlateContour(Part part)
        {
            var best = new List<object>();
            // Starting at -1 makes the first face with three or more vertices win even if its area
            // is 0.
            double bestArea = -1;
            try
            {
                Solid solid = part.GetSolid();
                if (solid == null) return best;
                Tekla.Structures.Solid.FaceEnumerator fe = solid.GetFaceEnumerator();
                while (fe.MoveNext())
                {
                    Tekla.Structures.Solid.Face face = fe.Current;
                    if (face == null) continue;
                    Tekla.Structures.Solid.LoopEnumerator le = face.GetLoopEnumerator();
                    if (!le.MoveNext()) continue;
                    Tekla.Structures.Solid.Loop loop = le.Current;
                    if (loop == null) continue;
                    var pts = new List<Point>();
                    Tekla.Structures.Solid.VertexEnumerator ve = loop.GetVertexEnumerator();
                    while (ve.MoveNext())
                    {
                        Point v = ve.Current;
                        if (v != null) pts.Add(v);
                    }
                    if (pts.Count < 3) continue;
                    double area = PolyArea(pts);
                    // Strictly greater keeps the earlier face on a tie, so of two equal broad
                    // faces the first one enumerated is returned.
                    if (area > bestArea)
                    {
                        bestArea = area;
                        var arr = new List<object>();
                        foreach (Point v in pts)
                            arr.Add(new { x = v.X, y = v.Y, z = v.Z });
                        best = arr;
                    }
                }
            }
            catch { /* contour is advisory; corners stay null -> panel dialog */ }
            // As in GetSolidFaces, an exception returns the best face found so far, or an empty
            // list if none was found.
            return best;
        }

        /// <summary>
        /// Computes a polygon's area in any plane by Newell's method: the three sums form a normal
        /// vector whose length is twice the area. Example: the unit square
        /// (0,0,0),(1,0,0),(1,1,0),(0,1,0) gives x=y=0 and z=2, because only the step from (1,1,0)
        /// to (0,1,0) adds (1-0)*(1+1). The area is then 0.5*2=1. Winding direction does not change
        /// the result.
        /// </summary>
        private static double PolyArea(List<Point> pts)
        {
            double x = 0, y = 0, z = 0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                Point p = pts[i];
                // The modulo wraps the last vertex back to the first, which closes the polygon.
                Point q = pts[(i + 1) % n];
                x += (p.Y - q.Y) * (p.Z + q.Z);
                y += (p.Z - q.Z) * (p.X + q.X);
                z += (p.X - q.X) * (p.Y + q.Y);
            }
            return 0.5 * Math.Sqrt(x * x + y * y + z * z);
        }

        // "PL20-70/400" / "PL8x240x430" -> underlying thickness in mm; 0 if unparseable.
        private static double ParseThickness(string profile)
        {
            // The first number anywhere in the string is taken, with '.' or ',' as the decimal
            // mark. "PL12,5*300" gives 12.5 once the comma is replaced; a string without digits
            // gives 0.
            if (string.IsNullOrEmpty(profile)) return 0;
            var m = System.Text.RegularExpressions.Regex.Match(profile, @"(\d+(?:[\.,]\d+)?)");
            if (!m.Success) return 0;
            string num = m.Value.Replace(',', '.');
            // Parsing uses the invariant culture, so the result does not depend on the machine's
            // locale.
            if (!double.TryParse(num, NumberStyles.Any, CultureInfo.InvariantCulture, out double t))
                return 0;
            return t;
        }

        /// <summary>
        /// Returns JSON false when disconnected or when the GUID matches no object. Otherwise it
        /// returns what Delete reported.
        /// </summary>
        private string HandleDeleteElement(string payloadJson)
        {
            if (!IsConnectedCore())
                return JsonSerializer.Serialize(false);

            using var doc = JsonDocument.Parse(payloadJson);
            var el = doc.RootElement;
            // A missing or non-string id throws ArgumentException, and a malformed GUID makes
            // Guid.Parse throw FormatException.
            var id = new Tekla.Structures.Identifier(Guid.Parse(GetString(el, "id") ?? throw new ArgumentException("id required")));
            var mo = _model.SelectModelObject(id);
            if (mo == null)
                return JsonSerializer.Serialize(false);

            var removed = mo.Delete();
            // Changes are committed even when Delete returned false.
            _model.CommitChanges();
            return JsonSerializer.Serialize(removed);
        }

        /// <summary>
        /// Moves an object by a relative vector, not to an absolute point. A disconnected model or
        /// an unknown id gives false.
        /// </summary>
        private string HandleMoveElement(string payloadJson)
        {
            if (!IsConnectedCore())
                return JsonSerializer.Serialize(false);

            using var doc = JsonDocument.Parse(payloadJson);
            var el = doc.RootElement;
            var id = new Tekla.Structures.Identifier(Guid.Parse(GetString(el, "id") ?? throw new ArgumentException("id required")));
            var mo = _model.SelectModelObject(id);
            if (mo == null)
                return JsonSerializer.Serialize(false);

            // delta is required: GetProperty throws KeyNotFoundException when it is missing. A
            // missing x, y or z inside it reads as 0.
            var deltaEl = el.GetProperty("delta");
            var delta = new Vector(
                GetDouble(deltaEl, "x"),
                GetDouble(deltaEl, "y"),
                GetDouble(deltaEl, "z"));

            // For example, a delta of {x:100} shifts the object 100 along X and leaves Y and Z
            // unchanged.
            var moved = Operation.MoveObject(mo, delta);
            _model.CommitChanges();
            return JsonSerializer.Serialize(moved);
        }

        /// <summary>
        /// units is the constant "mm" in both replies and is not read from the model. A
        /// disconnected model gives the name "Not connected" and a null path.
        /// </summary>
        private string HandleGetModelInfo()
        {
            if (!IsConnectedCore())
                return JsonSerializer.Serialize(new { modelName = "Not connected", modelPath = (string)null, units = "mm" });

            var info = _model.GetInfo();
            return JsonSerializer.Serialize(new
            {
                modelName = info.ModelName,
                modelPath = info.ModelPath,
                units = "mm"
            });
        }

        private string HandleSaveModel()
        {
            if (!IsConnectedCore())
                return JsonSerializer.Serialize(new { saved = false });

            // Pending changes are committed, then the model is saved; the reply tells whether the save worked.
            _model.CommitChanges();
            return JsonSerializer.Serialize(new { saved = new ModelHandler().Save("ElnoVio agent", Environment.UserName) });
        }

        /// <summary>
        /// A missing property reads as 0, but a present property that is not a number makes
        /// JsonElement.GetDouble throw. So 0 is the default for every coordinate and foundation
        /// size.
        /// </summary>
        private static double GetDouble(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var val))
                return 0;
            return val.GetDouble();
        }

        /// <summary>
        /// Returns null for a missing property and for any non-string value, so numbers or JSON
        /// null fall back to each caller's default.
        /// </summary>
        private static string GetString(JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var val) || val.ValueKind != JsonValueKind.String)
                return null;
            return val.GetString() ?? "";
        }

        // ---------------------------------------------------------------
        //  Foundation Insert
        // ---------------------------------------------------------------

        private string HandleInsertFoundation(string payloadJson)
        {
            // step is passed by ref and updated before each stage, so an escaping
            // AggregateException names the last stage reached, such as "Step [ArmYJos] AggEx: ".
            // Only AggregateException is rewrapped; every other exception propagates unchanged.
            string step = "init";
            try
            {
                return HandleInsertFoundationCore(payloadJson, ref step);
            }
            catch (System.AggregateException aex)
            {
                // Flatten unwraps nested aggregates so every inner failure is listed, each as type
                // name and message, joined with " | ".
                var flat = aex.Flatten();
                var inner = string.Join(" | ", flat.InnerExceptions.Select(ex => ex.GetType().Name + ": " + ex.Message));
                throw new InvalidOperationException($"Step [{step}] AggEx: {inner}");
            }
        }

        /// <summary>
        /// Reads every dimension from the payload and asks the user for two column corners. It then
        /// inserts the soclu and talpa concrete beams centred between the corners, builds the
        /// footing and soclu rebar sets with their hooks, and commits.
        /// </summary>
        private string HandleInsertFoundationCore(string payloadJson, ref string step)
        {
            step = "connect";
            if (!IsConnectedCore())
                throw new InvalidOperationException("Not connected to Tekla Structures.");

            // The payload is parsed and every value read before the picks, so a malformed payload
            // fails before the user is asked to click.
            using var doc = JsonDocument.Parse(payloadJson);
            var el = doc.RootElement;

            double lTalpaX = GetDouble(el, "lTalpaX");
            double lTalpaY = GetDouble(el, "lTalpaY");
            double lSocluX = GetDouble(el, "lSocluX");
            double lSocluY = GetDouble(el, "lSocluY");
            double hTalpa = GetDouble(el, "hTalpa");
            double hSoclu = GetDouble(el, "hSoclu");
            // The concrete grade defaults to C30/37 and is used for both concrete blocks.
            string concreteGrade = GetString(el, "material") ?? "C30/37";
            // Bar diameters arrive as doubles and are truncated to int, so 12.7 becomes 12. They
            // feed both the rebar Size string and the hook arithmetic.
            int dSusX = (int)GetDouble(el, "dSusX");
            double sSusX = GetDouble(el, "sSusX");
            int dJosX = (int)GetDouble(el, "dJosX");
            double sJosX = GetDouble(el, "sJosX");
            double ciocX = GetDouble(el, "ciocX");
            int dSusY = (int)GetDouble(el, "dSusY");
            double sSusY = GetDouble(el, "sSusY");
            int dJosY = (int)GetDouble(el, "dJosY");
            double sJosY = GetDouble(el, "sJosY");
            double ciocY = GetDouble(el, "ciocY");
            int dVert = (int)GetDouble(el, "dVert");
            // Row counts are forced to at least 2, because the vertical spacing below divides by
            // randuri - 1. A missing or smaller value becomes 2.
            int randuriX = Math.Max(2, (int)GetDouble(el, "randuriX"));
            int randuriY = Math.Max(2, (int)GetDouble(el, "randuriY"));
            int dEtrier = (int)GetDouble(el, "dEtrier");
            double sEtrier = GetDouble(el, "sEtrier");
            // lcjSoclu and lcsSoclu set the bottom and top hook lengths of the vertical soclu
            // bars.
            double lcjSoclu = GetDouble(el, "lcjSoclu");
            double lcsSoclu = GetDouble(el, "lcsSoclu");
            double lccSoclu = GetDouble(el, "lccSoclu");

            // === Step 1: Pick 2 corners of the column ===
            step = "pick1";
            // Two points are picked one after the other. Their order does not matter, because only
            // their midpoint is used.
            var picker = new Tekla.Structures.Model.UI.Picker();
            Point c1 = picker.PickPoint("Colt 1 stalp");
            step = "pick2";
            Point c2 = picker.PickPoint("Colt 2 stalp");

            // Center in XY
            double cx = (c1.X + c2.X) / 2.0;
            // cz averages the two picked Z values, so corners picked at different heights give the
            // level halfway between them.
            double cy = (c1.Y + c2.Y) / 2.0;
            double cz = (c1.Z + c2.Z) / 2.0; // top of footing

            double socluTop = cz;
            // The soclu stands hSoclu tall below the picked level, and the talpa hTalpa tall below
            // the soclu. Example: cz=0, hSoclu=300, hTalpa=500 gives socluBot=-300 and
            // talpaBot=-800.
            double socluBot = socluTop - hSoclu;
            double talpaBot = socluBot - hTalpa;

            // === Step 2: Create Soclu beam (vertical) ===
            string profileSoclu = lSocluX.ToString(CultureInfo.InvariantCulture) + "x" + lSocluY.ToString(CultureInfo.InvariantCulture);

            // The soclu profile is written "XxY" in the invariant culture: lSocluX=400 and
            // lSocluY=600 give "400x600". The soclu rises from socluBot to socluTop on the centre
            // point.
            step = "soclu.Insert";
            var soclu = new Beam
            {
                StartPoint = new Point(cx, cy, socluBot),
                EndPoint = new Point(cx, cy, socluTop),
                Name = "Soclu",
                Class = "13",
                Profile = { ProfileString = profileSoclu },
                Material = { MaterialString = concreteGrade },
                Position = { Depth = Tekla.Structures.Model.Position.DepthEnum.MIDDLE, Plane = Tekla.Structures.Model.Position.PlaneEnum.MIDDLE },
                CastUnitType = Part.CastUnitTypeEnum.CAST_IN_PLACE
            };
            // A refused insert throws with the profile and material in the message, and nothing
            // has been committed at that point.
            if (!soclu.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera soclul. Profil: {profileSoclu}, Material: {concreteGrade}");

            // === Create Talpa beam (horizontal block) ===
            step = "talpa.Insert";
            // The talpa ends at socluBot, exactly where the soclu starts, so the two blocks meet
            // along Z without overlapping.
            var talpa = new Beam
            {
                StartPoint = new Point(cx, cy, talpaBot),
                EndPoint = new Point(cx, cy, socluBot),
                Name = "Talpa",
                Class = "13",
                Profile = { ProfileString = $"{lTalpaX.ToString(CultureInfo.InvariantCulture)}x{lTalpaY.ToString(CultureInfo.InvariantCulture)}" },
                Material = { MaterialString = concreteGrade },
                Position = { Depth = Tekla.Structures.Model.Position.DepthEnum.MIDDLE, Plane = Tekla.Structures.Model.Position.PlaneEnum.MIDDLE },
                CastUnitType = Part.CastUnitTypeEnum.CAST_IN_PLACE
            };
            if (!talpa.Insert())
                throw new InvalidOperationException("Nu s-a putut insera talpa.");

            step = "CommitChanges1";
            // The two concrete parts are committed before any rebar is built on them. They stay in
            // the model even if a later rebar step throws.
            _model.CommitChanges();

            // === Step 3: Create reinforcement using RebarSet API ===
            double talpaXMin = cx - lTalpaX / 2.0;
            // Extents are centred on (cx, cy): cx=0 with lTalpaX=2000 gives talpaXMin=-1000 and
            // talpaXMax=1000. talpaZMisBara is the talpa's bottom and talpaZSusBara its top at
            // socluBot; the soclu pair spans socluBot to socluTop.
            double talpaXMax = cx + lTalpaX / 2.0;
            double talpaYMin = cy - lTalpaY / 2.0;
            double talpaYMax = cy + lTalpaY / 2.0;
            double talpaZMisBara = talpaBot;
            double talpaZSusBara = socluBot;

            double socluXMin = cx - lSocluX / 2.0;
            double socluXMax = cx + lSocluX / 2.0;
            double socluYMin = cy - lSocluY / 2.0;
            double socluYMax = cy + lSocluY / 2.0;
            double socluZMisBara = socluBot;
            double socluZSusBara = socluTop;

            // X-direction bars in TALPA (along X, distributed in Y)
            step = "ArmXSus";
            // ArmXSus uses the talpa's top plane as its leg face and a guideline along Y at
            // talpaXMin. So the bars lie along X and repeat across Y at spacing sSusX, with the
            // talpa as father part.
            RebarSet armXSus = MakeRebarSet(talpa, "ArmXSus", dSusX, 7, 1);
            armXSus.LegFaces.Add(MakeLeg(1, 0, new Point(talpaXMin, talpaYMax, talpaZSusBara), new Point(talpaXMax, talpaYMax, talpaZSusBara), new Point(talpaXMax, talpaYMin, talpaZSusBara), new Point(talpaXMin, talpaYMin, talpaZSusBara)));
            armXSus.Guidelines.Add(MakeGuide(sSusX, new Point(talpaXMin, talpaYMin, talpaZMisBara), new Point(talpaXMin, talpaYMax, talpaZMisBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH));
            // Hooks are added only after the set inserts. A refused set throws with the step name
            // in the message.
            if (!armXSus.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            // Hooks on ends
            AddHook(armXSus, ciocX - dSusX, 90, 0, 0, new Point(talpaXMin, talpaYMin, talpaZSusBara), new Point(talpaXMin, talpaYMax, talpaZSusBara));
            // Hook length is ciocX minus the bar diameter, so ciocX=200 with dSusX=12 gives 188.
            // The two hook curves lie on the X-min and X-max edges of the top plane, bending both
            // bar ends at 90 degrees.
            AddHook(armXSus, ciocX - dSusX, 90, 0, 0, new Point(talpaXMax, talpaYMin, talpaZSusBara), new Point(talpaXMax, talpaYMax, talpaZSusBara));

            step = "ArmXJos";
            // ArmXJos mirrors ArmXSus on the talpa's bottom plane, with its own diameter dJosX and
            // spacing sJosX; its guideline runs from Y max to Y min.
            RebarSet armXJos = MakeRebarSet(talpa, "ArmXJos", dJosX, 7, 1);
            armXJos.LegFaces.Add(MakeLeg(1, 0, new Point(talpaXMin, talpaYMin, talpaZMisBara), new Point(talpaXMin, talpaYMax, talpaZMisBara), new Point(talpaXMax, talpaYMax, talpaZMisBara), new Point(talpaXMax, talpaYMin, talpaZMisBara)));
            armXJos.Guidelines.Add(MakeGuide(sJosX, new Point(talpaXMin, talpaYMax, talpaZMisBara), new Point(talpaXMin, talpaYMin, talpaZMisBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH));
            if (!armXJos.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            AddHook(armXJos, ciocX - dJosX, 90, 0, 0, new Point(talpaXMin, talpaYMin, talpaZMisBara), new Point(talpaXMin, talpaYMax, talpaZMisBara));
            AddHook(armXJos, ciocX - dJosX, 90, 0, 0, new Point(talpaXMax, talpaYMin, talpaZMisBara), new Point(talpaXMax, talpaYMax, talpaZMisBara));

            // Y-direction bars in TALPA (along Y, distributed in X)
            step = "ArmYSus";
            // ArmYSus uses the same top leg face as ArmXSus but a guideline along X at talpaYMin,
            // with spacing sSusY and diameter dSusY, so its bars lie along Y.
            RebarSet armYSus = MakeRebarSet(talpa, "ArmYSus", dSusY, 7, 1);
            armYSus.LegFaces.Add(MakeLeg(1, 0, new Point(talpaXMin, talpaYMax, talpaZSusBara), new Point(talpaXMax, talpaYMax, talpaZSusBara), new Point(talpaXMax, talpaYMin, talpaZSusBara), new Point(talpaXMin, talpaYMin, talpaZSusBara)));
            armYSus.Guidelines.Add(MakeGuide(sSusY, new Point(talpaXMin, talpaYMin, talpaZMisBara), new Point(talpaXMax, talpaYMin, talpaZMisBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH));
            if (!armYSus.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            // Its hooks sit on the Y-min and Y-max edges, with length ciocY - dSusY.
            AddHook(armYSus, ciocY - dSusY, 90, 0, 0, new Point(talpaXMin, talpaYMin, talpaZSusBara), new Point(talpaXMax, talpaYMin, talpaZSusBara));
            AddHook(armYSus, ciocY - dSusY, 90, 0, 0, new Point(talpaXMin, talpaYMax, talpaZSusBara), new Point(talpaXMax, talpaYMax, talpaZSusBara));

            step = "ArmYJos";
            // ArmYJos is the bottom-plane counterpart of ArmYSus, with dJosY and sJosY; its hooks
            // use ciocY - dJosY.
            RebarSet armYJos = MakeRebarSet(talpa, "ArmYJos", dJosY, 7, 1);
            armYJos.LegFaces.Add(MakeLeg(1, 0, new Point(talpaXMin, talpaYMin, talpaZMisBara), new Point(talpaXMin, talpaYMax, talpaZMisBara), new Point(talpaXMax, talpaYMax, talpaZMisBara), new Point(talpaXMax, talpaYMin, talpaZMisBara)));
            armYJos.Guidelines.Add(MakeGuide(sJosY, new Point(talpaXMin, talpaYMin, talpaZMisBara), new Point(talpaXMax, talpaYMin, talpaZMisBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH));
            if (!armYJos.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            AddHook(armYJos, ciocY - dJosY, 90, 0, 0, new Point(talpaXMin, talpaYMin, talpaZMisBara), new Point(talpaXMax, talpaYMin, talpaZMisBara));
            AddHook(armYJos, ciocY - dJosY, 90, 0, 0, new Point(talpaXMin, talpaYMax, talpaZMisBara), new Point(talpaXMax, talpaYMax, talpaZMisBara));

            // Vertical bars (dVert) along the soclu faces, anchored into the talpa
            double vertHookJosLen = lcjSoclu - dVert;
            // The bottom hook length is lcjSoclu - dVert. Its leg adjustment is hTalpa minus both
            // bottom bar diameters minus half of dVert: hTalpa=500, dJosY=12, dJosX=12 and
            // dVert=16 give 500-12-12-8=468.
            double vertHookJosAdj = hTalpa - dJosY - dJosX - dVert / 2.0;
            // The top hook length is lcsSoclu - dVert, and its adjustment is -(dVert + dVert/2),
            // so dVert=16 gives -(16+8) = -24.
            double vertHookSusLen = lcsSoclu - dVert;
            double vertHookSusAdj = -(dVert + dVert / 2.0);
            // This spacing places randuriY bars across the soclu width. A 600 wide soclu with
            // randuriY=4 gives 600/3=200, with bars at 0, 200, 400 and 600. The Max(2, ...) above
            // keeps the divisor at least 1.
            double sVertY = (socluYMax - socluYMin) / (randuriY - 1);
            double sVertX = (socluXMax - socluXMin) / (randuriX - 1);

            step = "VXmin";
            // Vertical bars on the X-min face: the leg face spans the soclu height and Y width in
            // the plane x=socluXMin, and the guideline along its bottom edge spaces them by
            // sVertY. The talpa is the father part. These X faces use EXCLUDE_TYPE_NONE, while the
            // Y faces below use EXCLUDE_TYPE_BOTH.
            RebarSet vXmin = MakeRebarSet(talpa, "VXmin", dVert, 7, 1);
            vXmin.LegFaces.Add(MakeLeg(1, 0, new Point(socluXMin, socluYMin, socluZMisBara), new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara), new Point(socluXMin, socluYMax, socluZMisBara)));
            vXmin.Guidelines.Add(MakeGuide(sVertY, new Point(socluXMin, socluYMin, socluZMisBara), new Point(socluXMin, socluYMax, socluZMisBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_NONE));
            if (!vXmin.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            // The bottom hook bends at -90 degrees along the socluBot edge and the top hook at 90
            // along the socluTop edge, using the lengths and adjustments computed above.
            AddHook(vXmin, vertHookJosLen, -90, 0, vertHookJosAdj, new Point(socluXMin, socluYMin, socluZMisBara), new Point(socluXMin, socluYMax, socluZMisBara));
            AddHook(vXmin, vertHookSusLen, 90, 0, vertHookSusAdj, new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara));

            step = "VXmax";
            // VXmax repeats VXmin on the x=socluXMax face with layer 2. VYmin and VYmax below use
            // layers 3 and 4, so each face has its own layer number.
            RebarSet vXmax = MakeRebarSet(talpa, "VXmax", dVert, 7, 2);
            vXmax.LegFaces.Add(MakeLeg(2, 0, new Point(socluXMax, socluYMin, socluZMisBara), new Point(socluXMax, socluYMin, socluZSusBara), new Point(socluXMax, socluYMax, socluZSusBara), new Point(socluXMax, socluYMax, socluZMisBara)));
            vXmax.Guidelines.Add(MakeGuide(sVertY, new Point(socluXMax, socluYMin, socluZMisBara), new Point(socluXMax, socluYMax, socluZMisBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_NONE));
            if (!vXmax.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            AddHook(vXmax, vertHookJosLen, -90, 0, vertHookJosAdj, new Point(socluXMax, socluYMin, socluZMisBara), new Point(socluXMax, socluYMax, socluZMisBara));
            AddHook(vXmax, vertHookSusLen, 90, 0, vertHookSusAdj, new Point(socluXMax, socluYMin, socluZSusBara), new Point(socluXMax, socluYMax, socluZSusBara));

            step = "VYmin";
            // The Y faces lie in the planes y=socluYMin and y=socluYMax and are spaced along X by
            // sVertX.
            RebarSet vYmin = MakeRebarSet(talpa, "VYmin", dVert, 7, 3);
            vYmin.LegFaces.Add(MakeLeg(3, 0, new Point(socluXMin, socluYMin, socluZMisBara), new Point(socluXMax, socluYMin, socluZMisBara), new Point(socluXMax, socluYMin, socluZSusBara), new Point(socluXMin, socluYMin, socluZSusBara)));
            vYmin.Guidelines.Add(MakeGuide(sVertX, new Point(socluXMin, socluYMin, socluZMisBara), new Point(socluXMax, socluYMin, socluZMisBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH));
            if (!vYmin.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            AddHook(vYmin, vertHookJosLen, -90, 0, vertHookJosAdj, new Point(socluXMin, socluYMin, socluZMisBara), new Point(socluXMax, socluYMin, socluZMisBara));
            // The top hook curve here runs from X max to X min, the reverse of the bottom hook's
            // curve.
            AddHook(vYmin, vertHookSusLen, 90, 0, vertHookSusAdj, new Point(socluXMax, socluYMin, socluZSusBara), new Point(socluXMin, socluYMin, socluZSusBara));

            step = "VYmax";
            RebarSet vYmax = MakeRebarSet(talpa, "VYmax", dVert, 7, 4);
            vYmax.LegFaces.Add(MakeLeg(4, 0, new Point(socluXMin, socluYMax, socluZMisBara), new Point(socluXMax, socluYMax, socluZMisBara), new Point(socluXMax, socluYMax, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara)));
            vYmax.Guidelines.Add(MakeGuide(sVertX, new Point(socluXMin, socluYMax, socluZMisBara), new Point(socluXMax, socluYMax, socluZMisBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH));
            if (!vYmax.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            AddHook(vYmax, vertHookJosLen, -90, 0, vertHookJosAdj, new Point(socluXMin, socluYMax, socluZMisBara), new Point(socluXMax, socluYMax, socluZMisBara));
            AddHook(vYmax, vertHookSusLen, 90, 0, vertHookSusAdj, new Point(socluXMax, socluYMax, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara));

            // Caps at the top of the soclu, with 90-degree hooks
            step = "CapacX";
            // CapacX takes the horizontal rectangle at socluTop as its leg face, with a guideline
            // along Y at socluXMin spaced by sVertY. So its bars run along X, with 90-degree hooks
            // on the X-min and X-max edges.
            RebarSet capacX = MakeRebarSet(talpa, "CapacX", dVert, 7, 1);
            capacX.LegFaces.Add(MakeLeg(1, 0, new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara), new Point(socluXMax, socluYMax, socluZSusBara), new Point(socluXMax, socluYMin, socluZSusBara)));
            capacX.Guidelines.Add(MakeGuide(sVertY, new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_NONE));
            if (!capacX.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            Add90Hook(capacX, new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara));
            Add90Hook(capacX, new Point(socluXMax, socluYMax, socluZSusBara), new Point(socluXMax, socluYMin, socluZSusBara));

            step = "CapacY";
            // CapacY uses the same top rectangle with a guideline along X spaced by sVertX, and
            // puts its hooks on the Y-min and Y-max edges.
            RebarSet capacY = MakeRebarSet(talpa, "CapacY", dVert, 7, 1);
            capacY.LegFaces.Add(MakeLeg(1, 0, new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara), new Point(socluXMax, socluYMax, socluZSusBara), new Point(socluXMax, socluYMin, socluZSusBara)));
            capacY.Guidelines.Add(MakeGuide(sVertX, new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMax, socluYMin, socluZSusBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH));
            if (!capacY.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            Add90Hook(capacY, new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMax, socluYMin, socluZSusBara));
            Add90Hook(capacY, new Point(socluXMin, socluYMax, socluZSusBara), new Point(socluXMax, socluYMax, socluZSusBara));

            // Stirrups in SOCLU
            step = "Etr";
            // Stirrups are class 11 and, unlike every other set here, take the soclu as father
            // part.
            RebarSet etriji = MakeRebarSet(soclu, "Etr", dEtrier, 11, 1);
            etriji.RebarProperties.BendingRadius = 4 * dEtrier;
            // Four vertical leg faces go round the soclu perimeter in order: Y max, X max, Y min,
            // X min. Each starts where the previous one ends, so each bar closes into a loop.
            etriji.LegFaces.Add(MakeLeg(1, 0, new Point(socluXMin, socluYMax, socluZMisBara), new Point(socluXMin, socluYMax, socluZSusBara), new Point(socluXMax, socluYMax, socluZSusBara), new Point(socluXMax, socluYMax, socluZMisBara)));
            etriji.LegFaces.Add(MakeLeg(1, 0, new Point(socluXMax, socluYMax, socluZMisBara), new Point(socluXMax, socluYMax, socluZSusBara), new Point(socluXMax, socluYMin, socluZSusBara), new Point(socluXMax, socluYMin, socluZMisBara)));
            etriji.LegFaces.Add(MakeLeg(1, 0, new Point(socluXMax, socluYMin, socluZMisBara), new Point(socluXMax, socluYMin, socluZSusBara), new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMin, socluYMin, socluZMisBara)));
            etriji.LegFaces.Add(MakeLeg(1, 0, new Point(socluXMin, socluYMin, socluZMisBara), new Point(socluXMin, socluYMin, socluZSusBara), new Point(socluXMin, socluYMax, socluZSusBara), new Point(socluXMin, socluYMax, socluZMisBara)));
            // The guideline is the vertical edge at (socluXMin, socluYMax), so stirrups repeat up
            // the soclu height every sEtrier.
            etriji.Guidelines.Add(MakeGuide(sEtrier, new Point(socluXMin, socluYMax, socluZMisBara), new Point(socluXMin, socluYMax, socluZSusBara), RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH));
            if (!etriji.Insert())
                throw new InvalidOperationException($"Nu s-a putut insera armatura {step}.");
            // 135-degree hooks at the stirrup start
            Tekla.Structures.Model.RebarEndDetailModifier stirrupHook = new Tekla.Structures.Model.RebarEndDetailModifier();
            // The 135-degree hook's curve is that same corner edge, where the first leg face
            // begins, so it applies to the stirrup start. Its Insert result is not checked.
            stirrupHook.Father = etriji;
            stirrupHook.EndType = Tekla.Structures.Model.RebarEndDetailModifier.EndTypeEnum.START;
            stirrupHook.RebarHook.Shape = Tekla.Structures.Model.RebarHookData.RebarHookShapeEnum.HOOK_135_DEGREES;
            stirrupHook.Curve.AddContourPoint(new Tekla.Structures.Model.ContourPoint(new Point(socluXMin, socluYMax, socluZMisBara), null));
            stirrupHook.Curve.AddContourPoint(new Tekla.Structures.Model.ContourPoint(new Point(socluXMin, socluYMax, socluZSusBara), null));
            stirrupHook.Insert();

            // === Save and completed ===
            step = "CommitChanges2";
            // The second commit stores all rebar sets and hooks. The reply carries both part GUIDs
            // and the picked centre point.
            _model.CommitChanges();
            return JsonSerializer.Serialize(new
            {
                success = true,
                sobclGuid = soclu.Identifier.GUID.ToString(),
                talpaGuid = talpa.Identifier.GUID.ToString(),
                cx = cx,
                cy = cy,
                cz = cz
            });
        }

        // -----------------------------------------------------------------
        //  Rebar API Helper methods
        // -----------------------------------------------------------------

        private static RebarSet MakeRebarSet(Part father, string name, int diam, int cls, int layer)
        {
            // Every set uses grade B500C, a bending radius of four diameters (12 gives 48), and
            // the diameter as its Size string, e.g. "12".
            return new RebarSet
            {
                FatherPart = father,
                RebarProperties = { Name = name, Grade = "B500C", BendingRadius = 4.0 * diam, Class = cls, Size = diam.ToString() },
                LayerOrderNumber = layer
            };
        }

        /// <summary>
        /// The four points are added in the given order and form one quadrilateral leg face, so
        /// callers list the corners in order round the rectangle.
        /// </summary>
        private static Tekla.Structures.Model.RebarLegFace MakeLeg(int layer, double offset, Point p1, Point p2, Point p3, Point p4)
        {
            var face = new Tekla.Structures.Model.RebarLegFace
            {
                LayerOrderNumber = layer,
                AdditonalOffset = offset,
                Reversed = false
            };
            face.Contour.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p1, null));
            face.Contour.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p2, null));
            face.Contour.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p3, null));
            face.Contour.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p4, null));
            return face;
        }

        /// <summary>
        /// Builds a straight two-point guideline with target spacing and zero offsets at both ends.
        /// When no excludeType is given, EXCLUDE_TYPE_BOTH is used.
        /// </summary>
        private static Tekla.Structures.Model.RebarGuideline MakeGuide(double spacing, Point p1, Point p2,
            Tekla.Structures.Model.RebarSpacing.ExcludeTypeEnum excludeType = Tekla.Structures.Model.RebarSpacing.ExcludeTypeEnum.EXCLUDE_TYPE_BOTH)
        {
            var g = new Tekla.Structures.Model.RebarGuideline();
            g.Spacing = RebarSpacing.Create(
                Tekla.Structures.Model.RebarSpacing.SpacingType.TARGET_SPACE,
                new RebarSpacing.Offset(true, 0),
                new RebarSpacing.Offset(true, 0),
                spacing);
            g.Spacing.ExcludeType = excludeType;
            g.Curve.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p1, null));
            g.Curve.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p2, null));
            return g;
        }

        /// <summary>
        /// Adds a custom hook at the START end of the bars crossed by the p1-p2 curve, with the
        /// given length, angle and rotation plus a leg-length adjustment. Every caller passes
        /// rotation 0. The Insert result is not checked, so the run continues even if a hook is
        /// refused.
        /// </summary>
        private static void AddHook(Tekla.Structures.Model.RebarSet rebar, double length, double angle,
            double rotation, double adjLength, Point p1, Point p2)
        {
            var hook = new Tekla.Structures.Model.RebarEndDetailModifier();
            hook.Father = rebar;
            hook.EndType = Tekla.Structures.Model.RebarEndDetailModifier.EndTypeEnum.START;
            hook.RebarHook.Shape = Tekla.Structures.Model.RebarHookData.RebarHookShapeEnum.CUSTOM_HOOK;
            hook.RebarHook.Length = length;
            hook.RebarHook.Angle = angle;
            hook.RebarHook.Rotation = rotation;
            hook.RebarLengthAdjustment.AdjustmentType = Tekla.Structures.Model.RebarLengthAdjustmentDataNullable.LengthAdjustmentTypeEnum.LEG_LENGTH;
            hook.RebarLengthAdjustment.AdjustmentLength = adjLength;
            hook.Curve.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p1, null));
            hook.Curve.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p2, null));
            hook.Insert();
        }

        // 90-degree hook at the rebar start.
        private static void Add90Hook(Tekla.Structures.Model.RebarSet rebar, Point p1, Point p2)
        {
            // Unlike AddHook, this uses the built-in 90-degree shape and sets no length or
            // adjustment; its Insert result is likewise not checked.
            var hook = new Tekla.Structures.Model.RebarEndDetailModifier();
            hook.Father = rebar;
            hook.EndType = Tekla.Structures.Model.RebarEndDetailModifier.EndTypeEnum.START;
            hook.RebarHook.Shape = Tekla.Structures.Model.RebarHookData.RebarHookShapeEnum.HOOK_90_DEGREES;
            hook.Curve.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p1, null));
            hook.Curve.AddContourPoint(new Tekla.Structures.Model.ContourPoint(p2, null));
            hook.Insert();
        }
    }
}
