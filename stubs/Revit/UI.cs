// Stand-in for the Revit API (Autodesk.Revit.UI, .ApplicationServices) and for Revit's session:
// one open project document and a UI loop that runs raised external events. Not Autodesk's code.
using System.Collections.Concurrent;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public sealed class ControlledApplication(string versionNumber)
    {
        public string VersionNumber { get; } = versionNumber;
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

    public enum Result { Succeeded }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public sealed class UIControlledApplication(string versionNumber)
    {
        public ControlledApplication ControlledApplication { get; } = new(versionNumber);
    }

    public sealed class UIDocument(Document document)
    {
        public Document Document { get; } = document;
    }

    public sealed class UIApplication(UIDocument? activeUIDocument)
    {
        public UIDocument? ActiveUIDocument { get; } = activeUIDocument;
    }

    /// <summary>Raise queues the handler; the session's UI loop runs it.</summary>
    public sealed class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public void Raise()
        {
            if (!_disposed) RevitSession.Raised.Add(_handler);
        }

        public void Dispose() => _disposed = true;
    }

    /// <summary>
    /// Stands in for Revit's running session: the open project (a title, a path, three levels and some
    /// structural framing and column types) and the UI loop that executes raised external events.
    /// </summary>
    public static class RevitSession
    {
        internal static readonly BlockingCollection<IExternalEventHandler> Raised = new();

        public static UIApplication Application { get; } = new(new UIDocument(OpenProject()));

        /// <summary>Runs raised external events on the calling thread until cancelled.</summary>
        public static void RunUiLoop(CancellationToken ct)
        {
            try
            {
                foreach (var handler in Raised.GetConsumingEnumerable(ct))
                {
                    try { handler.Execute(Application); }
                    catch (Exception ex) { Console.Error.WriteLine($"External event {handler.GetName()} failed: {ex.Message}"); }
                }
            }
            catch (OperationCanceledException) { }
        }

        private static Document OpenProject()
        {
            var doc = new Document("StandInProject", Path.Combine(Path.GetTempPath(), "StandInProject.rvt"));
            doc.Elements.AddRange(
            [
                new Level(doc, "Level 1", 0),
                new Level(doc, "Level 2", 4000 / 304.8),
                new Level(doc, "Level 3", 8000 / 304.8),
                new FamilySymbol(doc, "W Shapes", "W310X60", BuiltInCategory.OST_StructuralFraming),
                new FamilySymbol(doc, "Concrete-Rectangular Beam", "300 x 600mm", BuiltInCategory.OST_StructuralFraming),
                new FamilySymbol(doc, "Concrete-Rectangular-Column", "400 x 400mm", BuiltInCategory.OST_StructuralColumns),
                new FamilySymbol(doc, "W Shapes-Column", "W250X73", BuiltInCategory.OST_StructuralColumns),
            ]);
            return doc;
        }
    }
}
