/*
 * Maps action names to work that runs on the Revit UI thread through RevitApiQueue.RunAsync, and
 * returns each result as a serialized JSON string. Beam and column creation read millimetre
 * coordinates from the payload and convert them to feet. They choose a family type by a substring
 * match, host the element on the level whose elevation is nearest, and place it inside a single
 * transaction. Exceptions thrown inside the queued work come back as a faulted task.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace ElnoVio.Bridge.Revit;

/// <summary>
/// Dispatches named actions onto Revit. Every action marshals its Revit work onto
/// the UI thread through <see cref="RevitApiQueue"/>. Values cross the wire as
/// millimetres and are converted here to Revit's internal feet.
/// </summary>
public sealed class RevitActions
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly RevitApiQueue _queue;

    public RevitActions(string version, RevitApiQueue queue)
    {
        Version = version;
        _queue = queue;
    }

    public string Version { get; }

    /// <summary>
    /// A new array is built on each read, and its names match the cases in ExecuteAsync.
    /// </summary>
    public string[] SupportedActions => ["IsConnected", "GetModelInfo", "CreateBeam", "CreateColumn"];

    /// <summary>Always reports true; the document is only checked once UI-thread work runs.</summary>
    public bool HasOpenDocument() => true;

    /// <summary>Execute a named action. Returns a JSON string result or throws.</summary>
    public Task<string> ExecuteAsync(string? action, string payloadJson) => action switch
    {
        "IsConnected" => IsConnectedAsync(),
        "GetModelInfo" => GetModelInfoAsync(),
        "CreateBeam" => CreateBeamAsync(payloadJson),
        "CreateColumn" => CreateColumnAsync(payloadJson),
        _ => throw new NotSupportedException($"Unknown action: {action ?? "<null>"}"),
    };

    /// <summary>
    /// Both informational actions report a missing document as data rather than throwing, unlike
    /// the create actions, which throw.
    /// </summary>
    private Task<string> IsConnectedAsync() => _queue.RunAsync(uiapp =>
    {
        var document = uiapp.ActiveUIDocument?.Document;
        return Json(new { connected = document is not null, projectName = document?.Title, version = Version });
    });

    private Task<string> GetModelInfoAsync() => _queue.RunAsync(uiapp =>
    {
        var document = uiapp.ActiveUIDocument?.Document;
        // An unsaved project has an empty PathName, which the next line reports as null.
        if (document is null) return Json(new { projectName = (string?)null, filePath = (string?)null, units = "mm" });
        return Json(new { projectName = document.Title, filePath = string.IsNullOrEmpty(document.PathName) ? null : document.PathName, units = "mm" });
    });

    private Task<string> CreateBeamAsync(string payloadJson) => _queue.RunAsync(uiapp =>
    {
        var doc = RequireDocument(uiapp);
        // Missing coordinates read as 0 mm, so an empty payload "{}" puts both points at the
        // origin, and the identical-point check rejects it.
        var p = JsonDocument.Parse(payloadJson).RootElement;
        var start = new XYZ(Mm(p, "startX"), Mm(p, "startY"), Mm(p, "startZ"));
        var end = new XYZ(Mm(p, "endX"), Mm(p, "endY"), Mm(p, "endZ"));
        // Line.CreateBound cannot build a zero-length line, so coincident points are rejected here
        // with a clearer message first.
        if (start.IsAlmostEqualTo(end)) throw new ArgumentException("Beam start and end points are identical.");
        var line = Line.CreateBound(start, end);

        // An empty or unmatched profile still creates a beam, using the first loaded framing type;
        // the response reports which type was used.
        var symbol = ResolveSymbol(doc, GetString(p, "profile"), BuiltInCategory.OST_StructuralFraming, "structural framing");
        // The host level is picked by the start point's elevation only.
        var level = NearestLevel(doc, start.Z);

        // If anything inside throws before Commit, disposing the uncommitted transaction rolls
        // back the changes.
        using var tx = new Transaction(doc, "ElnoVio: Create Beam");
        tx.Start();
        // Activation changes the document, so it has to run after tx.Start.
        EnsureActive(doc, symbol);
        var beam = doc.Create.NewFamilyInstance(line, symbol, level, StructuralType.Beam);
        tx.Commit();

        return Json(new { elementId = beam.UniqueId, category = "Beam", profile = symbol.Name, family = symbol.FamilyName });
    });

    private Task<string> CreateColumnAsync(string payloadJson) => _queue.RunAsync(uiapp =>
    {
        var doc = RequireDocument(uiapp);
        var p = JsonDocument.Parse(payloadJson).RootElement;
        var baseXyz = new XYZ(Mm(p, "startX"), Mm(p, "startY"), Mm(p, "startZ"));
        // Only the top elevation is read from the end point; endX and endY are ignored for
        // columns.
        var topZ = Mm(p, "endZ");
        // The difference is measured in feet, after conversion to internal units.
        if (Math.Abs(topZ - baseXyz.Z) < 1e-6) throw new ArgumentException("Column base and top elevations are identical.");

        var symbol = ResolveSymbol(doc, GetString(p, "profile"), BuiltInCategory.OST_StructuralColumns, "structural column");
        var baseLevel = NearestLevel(doc, baseXyz.Z);
        // The column's top is given by a level, so endZ only selects the level nearest that
        // elevation. A top at 2800 mm, with levels at 0 and 3000 mm, picks the 3000 mm level.
        var topLevel = NearestLevel(doc, topZ);

        using var tx = new Transaction(doc, "ElnoVio: Create Column");
        tx.Start();
        EnsureActive(doc, symbol);
        var column = doc.Create.NewFamilyInstance(baseXyz, symbol, baseLevel, StructuralType.Column);
        // Any exception while setting the top level is swallowed, so the column is still committed
        // on its base level.
        try
        {
            var topLevelParam = column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
            if (topLevelParam is not null && !topLevelParam.IsReadOnly && topLevel.Id != baseLevel.Id)
                topLevelParam.Set(topLevel.Id);
        }
        catch
        {
        }
        tx.Commit();

        return Json(new { elementId = column.UniqueId, category = "Column", profile = symbol.Name, family = symbol.FamilyName });
    });

    private static Document RequireDocument(UIApplication uiapp)
        => uiapp.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document. Open a project and try again.");

    private static void EnsureActive(Document doc, FamilySymbol symbol)
    {
        // A family type must be active before an instance of it can be placed. Regenerate runs
        // only when activation changed something.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            doc.Regenerate();
        }
    }

    /// <summary>
    /// Resolve a family symbol in the given category: the first whose name or family
    /// contains the query, else the first available symbol.
    /// </summary>
    private static FamilySymbol ResolveSymbol(Document doc, string? profile, BuiltInCategory category, string what)
    {
        // Symbols are listed in collector order, and that order decides both which partial match
        // wins and what the fallback is.
        var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(category).Cast<FamilySymbol>().ToList();
        if (symbols.Count == 0) throw new InvalidOperationException($"No {what} family is loaded in this project. Load one and try again.");
        FamilySymbol? chosen = null;
        if (!string.IsNullOrEmpty(profile))
        {
            // The match is case-insensitive and on substrings, in either the type name or the
            // family name; "w10" matches a type named "W10x33".
            chosen = symbols.FirstOrDefault(s => s.Name.IndexOf(profile, StringComparison.OrdinalIgnoreCase) >= 0
                                                 || s.FamilyName.IndexOf(profile, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        return chosen ?? symbols[0];
    }

    private static Level NearestLevel(Document doc, double elevationFeet)
    {
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        if (levels.Count == 0) throw new InvalidOperationException("The project has no levels to host the element on.");
        // OrderBy is stable, so when two levels are equally near, the one listed first by the
        // collector wins. With levels at 0 ft and 10 ft, an elevation of 4 ft picks 0 ft.
        return levels.OrderBy(l => Math.Abs(l.Elevation - elevationFeet)).First();
    }

    /// <summary>Read a numeric millimetre property and convert to Revit internal feet.</summary>
    private static double Mm(JsonElement el, string prop)
        => UnitUtils.ConvertToInternalUnits(GetDouble(el, prop), UnitTypeId.Millimeters);

    /// <summary>
    /// A missing or non-numeric property yields 0.0, so a value sent as the string "100" is read as
    /// 0 mm.
    /// </summary>
    private static double GetDouble(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0.0;

    private static string? GetString(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Anonymous types already use lowercase names, so the camelCase policy leaves them unchanged.
    /// </summary>
    private static string Json(object o) => JsonSerializer.Serialize(o, JsonOpts);
}
