/*
 * Builds a throwaway map folder and starts the add-in on it as the host would, giving tests
 * reflective access to the add-in's private form controls and state. The constructor saves and
 * clears the registry options, writes the layer files, builds the map and application, and resets
 * the add-in's static application. Start then loads and activates the tool, after which CP,
 * Control and Choose reach the open form. Dispose deactivates the tool and unloads the add-in,
 * restores the options and deletes the folder. Layers writes GeoJSON and ESRI ASCII grid text over
 * a 0..1000 square. Tests run one at a time, since they share the registry key and the static
 * field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AWAS.Tests
{
    /// <summary>
    /// The add-in started on a map folder of its own as the host starts it, with the saved options
    /// cleared for the test and put back afterwards.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// The add-in's options live under this key in HKEY_CURRENT_USER. Each session empties it,
        /// and Dispose restores what was there.
        /// </summary>
        private const string KeyPath = @"SOFTWARE\PELRIMEX\AWAS_ARCGIS";
        /// <summary>
        /// The value names and values found under KeyPath before the session, written back in
        /// Dispose.
        /// </summary>
        private readonly Dictionary<string, object> m_savedOptions;

        /// <summary>
        /// A new GUID per session keeps one session's files out of another's map.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "awas-" + Guid.NewGuid());
        public readonly MapClass Map;
        public readonly MxApplicationClass Application;
        public readonly Internal.AddInStartupObject Startup = new Internal.AddInStartupObject();
        public readonly AWAS Tool = new AWAS();

        /// <summary>A map of the layers given as file name and content pairs.</summary>
        public Session(params string[] files)
        {
            // CreateSubKey opens the key or creates it, so reading works even where no options
            // were ever saved.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                m_savedOptions = key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
            // Passing false keeps DeleteSubKeyTree from throwing when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            Directory.CreateDirectory(Folder);
            // files holds file name and content pairs, so the loop steps by two.
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(Path.Combine(Folder, files[i]), files[i + 1]);
            Map = new MapClass(Folder);
            Application = new MxApplicationClass(new MxDocumentClass(Map));
            // Each session is a new ArcMap process: the add-in keeps the first application it finds.
            typeof(AWAS).Assembly.GetType("AWAS.ArcMap").GetField("s_app", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, null);
            ((DisplayTransformationClass)Map.ScreenDisplay.DisplayTransformation).DeviceFrame = new System.Drawing.Size(1000, 1000);
        }

        /// <summary>River x=300, boundary square 0..900, wells at (600, 500), T = 10 * (column + 1).</summary>
        public static string[] StandardMap(params string[] more)
        {
            // The transmissivity grid has 10 by 10 cells of size 100. Extra pairs in more are
            // appended after the standard layers.
            return new[]
            {
                "boundary.geojson", Layers.Polygon(0, 0, 900, 0, 900, 900, 0, 900),
                "river.geojson", Layers.Line(300, 0, 300, 1000),
                "trans.asc", Layers.Grid(100, (col, row) => 10 * (col + 1)),
                "wells.geojson", Layers.Points(600, 500),
            }.Concat(more).ToArray();
        }

        /// <summary>
        /// Read by reflection from the tool's private m_pCP on every access, so it reflects the
        /// tool's current state.
        /// </summary>
        public CP CP { get { return (CP)typeof(AWAS).GetField("m_pCP", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Tool); } }

        /// <summary>Hands the application to the add-in and activates its tool, which opens CP.</summary>
        public CP Start()
        {
            // Load hands over the application before the tool's Update and Activate run.
            Startup.Load(Application);
            Tool.Update();
            Tool.Activate();
            return CP;
        }

        /// <summary>Starts the add-in with River, Boundary and the transmissivity grid chosen.</summary>
        public CP StartWithRiverAndBoundary()
        {
            Start();
            Choose("cmbRiver", "river");
            Choose("cmbBoundary", "boundary");
            Choose("cmbTransGrid", "trans");
            return CP;
        }

        /// <summary>The values of a field as they were stored in a layer's file.</summary>
        public List<object> Stored(string file, string field)
        {
            // Reads the layer's file anew, so the values seen are those written to disk.
            FeatureClass features = new FeatureClass(Path.Combine(Folder, file));
            List<object> values = new List<object>();
            IFeatureCursor cursor = features.Search(null, false);
            for (IFeature feature = cursor.NextFeature(); feature != null; feature = cursor.NextFeature())
                values.Add(feature.get_Value(features.FindField(field)));
            return values;
        }

        public T Control<T>(string name)
        {
            // Reads a private field of the CP form by name. An unknown name makes GetField return
            // null, and the call then throws.
            return (T)typeof(CP).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CP);
        }

        public void Choose(string combo, string item)
        {
            ComboBox box = Control<ComboBox>(combo);
            // FindStringExact gives -1 for an absent item, which clears the selection. "<ignore>"
            // is chosen like any other listed item.
            box.SelectedIndex = box.FindStringExact(item);
        }

        public IFeatureLayer Layer(string name)
        {
            // First throws when no layer has the name.
            return (IFeatureLayer)Enumerable.Range(0, Map.LayerCount).Select(Map.get_Layer).First(l => l.Name == name);
        }

        /// <summary>A left click on the map at that map point, with no message box expected.</summary>
        public void Click(double x, double y)
        {
            // Screen y grows downward, so map y=500 is pixel 500 and y=200 is pixel 800. Any
            // message box during the click fails the test.
            Assert.Empty(CloseMessageBoxes(() => Tool.MouseDown(new ESRI.ArcGIS.Desktop.AddIns.Tool.MouseEventArgs(MouseButtons.Left, (int)x, 1000 - (int)y))));
        }

        public List<ElementClass> Graphics()
        {
            List<ElementClass> elements = new List<ElementClass>();
            IGraphicsContainer container = Map.GraphicsContainer;
            // Reset moves the container back to its first element before Next walks it.
            container.Reset();
            for (IElement e = container.Next(); e != null; e = container.Next())
                elements.Add((ElementClass)e);
            return elements;
        }

        public string Balloon()
        {
            // The last text element with a background symbol is the latest balloon. Last throws if
            // there is none.
            return Graphics().OfType<TextElementClass>().Last(e => ((IFormattedTextSymbol)e.Symbol).Background != null).Text;
        }

        /// <summary>Runs the action, closing each message box it opens; returns their texts.</summary>
        public static List<string> CloseMessageBoxes(Action action)
        {
            List<string> texts = new List<string>();
            // A Windows Forms Timer ticks on the UI thread's message loop, which a modal message
            // box keeps pumping. Its ticks can therefore close boxes while action is blocked
            // inside one.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>()
                        .Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        // The box's text is read by reflection from its private msgbox_text field
                        // before the box is closed.
                        texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return texts;
        }

        public void Dispose()
        {
            // Deactivate runs only when the tool has opened CP.
            if (CP != null)
                Tool.Deactivate();
            Startup.Unload();
            // Removes whatever the test wrote before the saved values are put back.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                foreach (KeyValuePair<string, object> option in m_savedOptions)
                    key.SetValue(option.Key, option.Value);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Layer files: GeoJSON feature collections and ESRI ASCII grids over 0..1000.</summary>
    public static class Layers
    {
        public static string Points(params double[] xy)
        {
            // xy holds x, y pairs, one Point feature per pair.
            return Collection(Enumerable.Range(0, xy.Length / 2).Select(i => Feature("Point", Coordinates(xy[2 * i], xy[2 * i + 1]))));
        }

        public static string Line(params double[] xy)
        {
            return Lines(xy);
        }

        public static string Lines(params double[][] lines)
        {
            return Collection(lines.Select(xy => Feature("LineString", "[" + Path(xy) + "]")));
        }

        public static string Polygon(params double[] xy)
        {
            // Repeats the first x, y pair at the end so that the ring closes, as GeoJSON polygons
            // need.
            return Collection(new[] { Feature("Polygon", "[[" + Path(xy.Concat(xy.Take(2)).ToArray()) + "]]") });
        }

        public static string Grid(double cellSize, Func<int, int, double> value)
        {
            // A cell size of 100 gives n = 1000 / 100 = 10 columns and 10 rows.
            int n = (int)(1000 / cellSize);
            return string.Format(CultureInfo.InvariantCulture, "ncols {0}\nnrows {0}\nxllcorner 0\nyllcorner 0\ncellsize {1}\nNODATA_value -9999\n", n, cellSize)
                + string.Join("\n", Enumerable.Range(0, n).Select(row => string.Join(" ",
                    Enumerable.Range(0, n).Select(col => value(col, row).ToString(CultureInfo.InvariantCulture)))));
        }

        private static string Path(double[] xy)
        {
            return string.Join(",", Enumerable.Range(0, xy.Length / 2).Select(i => Coordinates(xy[2 * i], xy[2 * i + 1])));
        }

        private static string Coordinates(double x, double y)
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0},{1}]", x, y);
        }

        private static string Feature(string type, string coordinates)
        {
            return "{\"type\":\"Feature\",\"properties\":{},\"geometry\":{\"type\":\"" + type + "\",\"coordinates\":" + coordinates + "}}";
        }

        private static string Collection(IEnumerable<string> features)
        {
            return "{\"type\":\"FeatureCollection\",\"features\":[" + string.Join(",", features) + "]}";
        }
    }
}
