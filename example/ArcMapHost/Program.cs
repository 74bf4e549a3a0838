// The host's part of running the AWAS add-in off ArcMap, on the ArcObjects stand-in in stubs/:
// loads a map folder, hands the application to the add-in as ArcMap does, creates the tool named
// in Config.esriaddinx, and shows a map window whose mouse clicks go to the tool.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ArcMapHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Exactly one argument, the map folder, is accepted; anything else prints the usage
            // line and exits with code 2, so nothing below runs without a folder.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ArcMapHost.exe <map folder>");
                Environment.Exit(2);
            }
            // The folder's files become the map's layers. The document and application wrap that
            // one map, and the application is what the add-in receives as its hook.
            MapClass map = new MapClass(args[0]);
            MxApplicationClass application = new MxApplicationClass(new MxDocumentClass(map));

            // Config.esriaddinx and the add-in library are looked up beside the host's own
            // executable, not in the map folder.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            XElement config = XElement.Load(Path.Combine(folder, "Config.esriaddinx"));
            // The config's elements sit in the root's XML namespace, so each element name is built
            // from it; a bare "AddIn" would not match.
            XElement addIn = config.Element(config.Name.Namespace + "AddIn");
            Assembly library = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Attribute("library")));
            // The startup object is the first type in the library marked with
            // StartupObjectAttribute; First throws when no type is marked.
            Type startupType = library.GetTypes().First(t => t.IsDefined(typeof(StartupObjectAttribute), false));
            AddInEntryPoint startup = (AddInEntryPoint)Activator.CreateInstance(startupType);
            // Load runs before the tool is created, so whatever the startup object sets up from
            // the application already exists when the tool is constructed.
            startup.Load(application);

            // Only the first Tool element is used. Its type name is the AddIn's namespace
            // attribute joined by a dot to the tool's class attribute.
            XElement toolConfig = addIn.Descendants(config.Name.Namespace + "Tool").First();
            Tool tool = (Tool)Activator.CreateInstance(library.GetType(
                (string)addIn.Attribute("namespace") + "." + (string)toolConfig.Attribute("class")));
            // Update gives the tool the chance to set Enabled. A disabled tool is never activated,
            // but the window still passes it every click.
            tool.Update();
            if (tool.Enabled)
                tool.Activate();
            // Run blocks until the map window closes. Only then is the tool deactivated and the
            // startup object unloaded, in reverse order of setup.
            Application.Run(new MapWindow(map, tool));
            tool.Deactivate();
            startup.Unload();
        }
    }

    /// <summary>The map's feature layers as plain outlines; clicks go to the tool.</summary>
    internal class MapWindow : Form
    {
        private readonly MapClass m_map;
        private readonly Tool m_tool;
        private readonly DisplayTransformationClass m_transformation;

        public MapWindow(MapClass map, Tool tool)
        {
            m_map = map;
            m_tool = tool;
            // The cast to the concrete class reaches DeviceFrame and FromMapPoint, which the
            // interface does not declare.
            m_transformation = (DisplayTransformationClass)map.ScreenDisplay.DisplayTransformation;
            Text = "Map";
            StartPosition = FormStartPosition.Manual;
            Location = new Point(400, 0);
            ClientSize = new Size(600, 600);
            BackColor = Color.White;
            // The transformation needs the pixel size before the first paint or click. The Resize
            // handler keeps it equal to the client area and repaints.
            m_transformation.DeviceFrame = ClientSize;
            Resize += (sender, e) => { m_transformation.DeviceFrame = ClientSize; Invalidate(); };
            // The tool receives window pixel coordinates, with y growing downwards, not map
            // coordinates.
            MouseDown += (sender, e) => m_tool.MouseDown(new Tool.MouseEventArgs(e.Button, e.X, e.Y));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Only feature layers are drawn; raster layers are skipped, and polygons are drawn as
            // their boundary lines.
            for (int i = 0; i < m_map.LayerCount; i++)
            {
                IFeatureLayer layer = m_map.get_Layer(i) as IFeatureLayer;
                if (layer == null)
                    continue;
                IFeatureCursor cursor = layer.Search(null, false);
                for (IFeature feature = cursor.NextFeature(); feature != null; feature = cursor.NextFeature())
                {
                    IGeometry shape = feature.Shape;
                    if (shape is IPolygon)
                        shape = ((ITopologicalOperator2)shape).Boundary;
                    IPointCollection points = shape as IPointCollection;
                    // A shape without a point collection is taken as a point and drawn as a
                    // 6-pixel circle centred on it. A line of a single vertex is not drawn.
                    if (points == null)
                    {
                        Point p = ToScreen((IPoint)shape);
                        e.Graphics.DrawEllipse(Pens.Black, p.X - 3, p.Y - 3, 6, 6);
                    }
                    else if (points.PointCount > 1)
                        e.Graphics.DrawLines(Pens.Black, Enumerable.Range(0, points.PointCount)
                            .Select(j => ToScreen(points.get_Point(j))).ToArray());
                }
            }
        }

        /// <summary>
        /// Converts map coordinates to window pixels through the transformation, rounded. For
        /// example, with a full extent 1000 units wide shown in a 600-pixel window, x 500 beyond
        /// XMin gives pixel 300.
        /// </summary>
        private Point ToScreen(IPoint p)
        {
            int x, y;
            m_transformation.FromMapPoint(p, out x, out y);
            return new Point(x, y);
        }
    }
}
