// Stand-in of ArcMap and ArcObjects (ESRI.ArcGIS.Framework, ESRI.ArcGIS.ArcMapUI) for running the
// AWAS add-in off ArcMap: the application, its status bar and the map document.
using System;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;

namespace ESRI.ArcGIS.Framework
{
    public interface IDocument { }

    public interface IStatusBar
    {
        void set_Message(int pane, string message);
    }

    public interface IApplication
    {
        IDocument Document { get; }
        IStatusBar StatusBar { get; }
    }

    public interface IDockableWindowManager { }

    /// <summary>The status bar; its message goes to standard output.</summary>
    public class StatusBarClass : IStatusBar
    {
        public void set_Message(int pane, string message) { Console.WriteLine("status: " + message); }
    }
}

namespace ESRI.ArcGIS.ArcMapUI
{
    public interface IMxApplication { }

    public interface IDocumentEvents_Event { }

    public interface IMxDocument : IDocument
    {
        IMap FocusMap { get; }
        IActiveView ActiveView { get; }
    }

    public class MxDocumentClass : IMxDocument, IDocumentEvents_Event
    {
        public MxDocumentClass(MapClass map) { FocusMap = map; }
        public IMap FocusMap { get; private set; }
        public IActiveView ActiveView { get { return (IActiveView)FocusMap; } }
    }

    /// <summary>ArcMap's application object, holding one document.</summary>
    public class MxApplicationClass : IApplication, IMxApplication, IDockableWindowManager
    {
        public MxApplicationClass(IMxDocument document)
        {
            Document = document;
            StatusBar = new StatusBarClass();
        }
        public IDocument Document { get; private set; }
        public IStatusBar StatusBar { get; private set; }
    }
}
