// Stand-in of ArcObjects (ESRI.ArcGIS.Carto) for running the AWAS add-in off ArcMap.
// A map is a folder: each *.geojson file a feature layer, each *.asc file a raster layer, named
// after the file. Graphics added to the map are written to standard output, which stands in for
// ArcMap drawing them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
    public interface ILayer
    {
        string Name { get; }
        bool Valid { get; }
    }

    public interface IFeatureLayer : ILayer
    {
        IFeatureClass FeatureClass { get; }
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
    }

    public interface IGeoFeatureLayer : IFeatureLayer { }

    public interface IFeatureSelection
    {
        ISelectionSet SelectionSet { get; }
    }

    public interface IRasterLayer : ILayer
    {
        IRaster Raster { get; }
    }

    public interface IGroupLayer : ILayer { }

    public class FeatureLayerClass : IGeoFeatureLayer, IFeatureSelection, IGeoDataset
    {
        public FeatureLayerClass(string path)
        {
            Name = Path.GetFileNameWithoutExtension(path);
            FeatureClass = new FeatureClass(path);
            SelectionSet = new SelectionSetClass((FeatureClass)FeatureClass);
        }

        public string Name { get; private set; }
        /// <summary>
        /// Valid is always true in this stub, whereas ArcMap reports false for a layer whose data
        /// source cannot be reached.
        /// </summary>
        public bool Valid { get { return true; } }
        public IFeatureClass FeatureClass { get; private set; }
        public ISelectionSet SelectionSet { get; private set; }
        /// <summary>
        /// SpatialReference is always null in this stub; the real layer gives the spatial reference
        /// of its dataset.
        /// </summary>
        public ISpatialReference SpatialReference { get { return null; } }
        public IFeatureCursor Search(IQueryFilter filter, bool recycling) { return FeatureClass.Search(filter, recycling); }
    }

    public class RasterLayerClass : IRasterLayer
    {
        public RasterLayerClass(string path)
        {
            Name = Path.GetFileNameWithoutExtension(path);
            Raster = new RasterClass(path);
        }

        public string Name { get; private set; }
        public bool Valid { get { return true; } }
        public IRaster Raster { get; private set; }
    }

    public interface IMap
    {
        int LayerCount { get; }
        ILayer get_Layer(int index);
        esriUnits MapUnits { get; }
        esriUnits DistanceUnits { get; }
    }

    public interface IActiveView
    {
        IScreenDisplay ScreenDisplay { get; }
        IGraphicsContainer GraphicsContainer { get; }
    }

    public class MapClass : IMap, IActiveView
    {
        private readonly List<ILayer> m_layers = new List<ILayer>();
        private readonly GraphicsContainerClass m_graphics = new GraphicsContainerClass();
        private readonly ScreenDisplayClass m_display;

        /// <summary>Reads a folder as a map, its layers in file-name order.</summary>
        public MapClass(string folder)
        {
            // Building a map from a folder belongs to this stub alone. ArcObjects' MapClass has a
            // parameterless constructor and is filled through AddLayer.
            foreach (string path in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal))
            {
                if (path.EndsWith(".geojson", StringComparison.OrdinalIgnoreCase))
                    m_layers.Add(new FeatureLayerClass(path));
                else if (path.EndsWith(".asc", StringComparison.OrdinalIgnoreCase))
                    m_layers.Add(new RasterLayerClass(path));
            }
            m_display = new ScreenDisplayClass(new DisplayTransformationClass(() => FullExtent));
        }

        public int LayerCount { get { return m_layers.Count; } }
        public ILayer get_Layer(int index) { return m_layers[index]; }
        /// <summary>
        /// Map and distance units are fixed to meters here. In ArcMap they follow the map's
        /// settings and spatial reference.
        /// </summary>
        public esriUnits MapUnits { get { return esriUnits.esriMeters; } }
        public esriUnits DistanceUnits { get { return esriUnits.esriMeters; } }
        public IScreenDisplay ScreenDisplay { get { return m_display; } }
        public IGraphicsContainer GraphicsContainer { get { return m_graphics; } }

        /// <summary>The extent of all layers.</summary>
        internal IEnvelope FullExtent
        {
            get
            {
                NetTopologySuite.Geometries.Envelope all = new NetTopologySuite.Geometries.Envelope();
                foreach (ILayer layer in m_layers)
                {
                    if (layer is IFeatureLayer)
                        foreach (Feature f in ((FeatureClass)((IFeatureLayer)layer).FeatureClass).Features)
                            all.ExpandToInclude(((GeometryBase)f.Shape).ToNts().EnvelopeInternal);
                    else
                    {
                        IEnvelope e = ((IRasterProps)((IRasterLayer)layer).Raster).Extent;
                        all.ExpandToInclude(new NetTopologySuite.Geometries.Envelope(e.XMin, e.XMax, e.YMin, e.YMax));
                    }
                }
                return new EnvelopeClass(all.MinX, all.MinY, all.MaxX, all.MaxY);
            }
        }
    }

    public interface IElement
    {
        IGeometry Geometry { get; set; }
    }

    public interface IElementProperties
    {
        string Name { get; set; }
    }

    public interface IMarkerElement
    {
        IMarkerSymbol Symbol { get; set; }
    }

    public interface ILineElement
    {
        ILineSymbol Symbol { get; set; }
    }

    public interface ITextElement
    {
        string Text { get; set; }
        ITextSymbol Symbol { get; set; }
    }

    public abstract class ElementClass : IElement, IElementProperties
    {
        public IGeometry Geometry { get; set; }
        public string Name { get; set; }
        internal abstract string Kind { get; }
        internal abstract IColor Color { get; }
        internal virtual string ElementText { get { return null; } }
    }

    public class MarkerElementClass : ElementClass, IMarkerElement
    {
        public IMarkerSymbol Symbol { get; set; }
        internal override string Kind { get { return "point"; } }
        internal override IColor Color { get { return Symbol.Color; } }
    }

    public class LineElementClass : ElementClass, ILineElement
    {
        public ILineSymbol Symbol { get; set; }
        internal override string Kind { get { return "line"; } }
        internal override IColor Color { get { return Symbol.Color; } }
    }

    public class TextElementClass : ElementClass, ITextElement
    {
        public string Text { get; set; }
        public ITextSymbol Symbol { get; set; }

        private IBalloonCallout Balloon
        {
            get { return Symbol is IFormattedTextSymbol ? ((IFormattedTextSymbol)Symbol).Background as IBalloonCallout : null; }
        }
        internal override string Kind { get { return Balloon != null ? "balloon" : "text"; } }
        internal override IColor Color { get { return Balloon != null ? Balloon.Symbol.Color : Symbol.Color; } }
        internal override string ElementText { get { return Text; } }
    }

    public interface IGraphicsContainer
    {
        void AddElement(IElement element, int zorder);
        void DeleteElement(IElement element);
        void Reset();
        IElement Next();
    }

    public class GraphicsContainerClass : IGraphicsContainer
    {
        private readonly List<IElement> m_elements = new List<IElement>();
        private int m_next;

        /// <summary>Keeps the element and writes it to standard output: kind, coordinates, colour, text, name.</summary>
        public void AddElement(IElement element, int zorder)
        {
            m_elements.Add(element);
            Console.WriteLine("graphic " + Describe(element));
        }

        /// <summary>Drops the element and writes it to standard output as AddElement does, marked deleted.</summary>
        public void DeleteElement(IElement element)
        {
            m_elements.Remove(element);
            Console.WriteLine("graphic deleted " + Describe(element));
        }

        private static string Describe(IElement element)
        {
            ElementClass e = (ElementClass)element;
            IPointCollection points = e.Geometry as IPointCollection;
            IEnumerable<IPoint> coordinates = points != null
                ? Enumerable.Range(0, points.PointCount).Select(points.get_Point) : new[] { (IPoint)e.Geometry };
            string line = e.Kind + " " + string.Join(" ", coordinates.Select(p =>
                string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", p.X, p.Y))) + " " + e.Color;
            if (e.ElementText != null)
                line += " \"" + e.ElementText.Replace("\n", " | ") + "\"";
            return line + " name=" + e.Name;
        }

        public void Reset() { m_next = 0; }
        public IElement Next() { return m_next < m_elements.Count ? m_elements[m_next++] : null; }
    }
}
